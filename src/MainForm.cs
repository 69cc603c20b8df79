/*
 * Builds the window in code and keeps it in step with three stored settings objects: AppConfig,
 * ScheduleConfig and AgentSettings. Place records each control's translation key in its Tag, and
 * Apply later reads those keys back to set text and colours. AgentChanged saves the agent settings
 * and reapplies them whenever the language, theme or shutdown time changes. StartRun first
 * validates and saves through SaveSettings, then hands the saved objects to a SchedulerController,
 * whose callbacks come back to this thread through Post. A one-second timer closes the window once
 * the shutdown time passes, and OnFormClosing decides whether a running schedule lets the window
 * close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AbridorNavegadores {
    /// <summary>
    /// The main window, built in code. Each control's Tag holds its Spanish text, which is the key
    /// of the translation table, so a change of language or theme walks the controls once.
    /// </summary>
    internal sealed class MainForm : Form {
        // The other four languages in AgentSettings.Language order: English, French, German and
        // Portuguese. Spanish (0) is the key itself.
        private static readonly Dictionary<string, string[]> Translations =
            new Dictionary<string, string[]> {
                {
                    "Abridor de navegadores",
                    new[] {
                        "Browser Opener",
                        "Ouvreur de navigateurs",
                        "Browser-Öffner",
                        "Abridor de navegadores"
                    }
                },
                { "Navegadores", new[] { "Browsers", "Navigateurs", "Browser", "Navegadores" } },
                { "URL de Edge", new[] { "Edge URL", "URL d'Edge", "Edge-URL", "URL do Edge" } },
                { "Abrir Edge", new[] { "Open Edge", "Ouvrir Edge", "Edge öffnen", "Abrir Edge" } },
                {
                    "URL de Chrome",
                    new[] {
                        "Chrome URL",
                        "URL de Chrome",
                        "Chrome-URL",
                        "URL do Chrome"
                    }
                },
                {
                    "Abrir Chrome",
                    new[] {
                        "Open Chrome",
                        "Ouvrir Chrome",
                        "Chrome öffnen",
                        "Abrir Chrome"
                    }
                },
                {
                    "Programación",
                    new[] {
                        "Schedule",
                        "Planification",
                        "Zeitplan",
                        "Agendamento"
                    }
                },
                { "Inicio", new[] { "Start time", "Heure de début", "Beginn", "Início" } },
                { "Fin", new[] { "End time", "Heure de fin", "Ende", "Fim" } },
                {
                    "Intervalo del informe (minutos)",
                    new[] {
                        "Report interval (minutes)",
                        "Intervalle du rapport (minutes)",
                        "Berichtsintervall (Minuten)",
                        "Intervalo do relatório (minutos)"
                    }
                },
                {
                    "Destinatario",
                    new[] {
                        "Recipient",
                        "Destinataire",
                        "Empfänger",
                        "Destinatário"
                    }
                },
                { "Agente", new[] { "Agent", "Agent", "Agent", "Agente" } },
                { "Idioma", new[] { "Language", "Langue", "Sprache", "Idioma" } },
                {
                    "Modo oscuro",
                    new[] {
                        "Dark mode",
                        "Mode sombre",
                        "Dunkelmodus",
                        "Modo escuro"
                    }
                },
                {
                    "Apagar el agente a las",
                    new[] {
                        "Shut down the agent at",
                        "Éteindre l'agent à",
                        "Agent beenden um",
                        "Desligar o agente às"
                    }
                },
                { "Guardar", new[] { "Save", "Enregistrer", "Speichern", "Salvar" } },
                {
                    "Abrir navegadores",
                    new[] {
                        "Open browsers",
                        "Ouvrir les navigateurs",
                        "Browser öffnen",
                        "Abrir navegadores"
                    }
                },
                { "Iniciar", new[] { "Start", "Démarrer", "Starten", "Iniciar" } },
                { "Detener", new[] { "Stop", "Arrêter", "Stoppen", "Parar" } },
                {
                    "Valor no válido: {0}.",
                    new[] {
                        "Invalid value: {0}.",
                        "Valeur non valide : {0}.",
                        "Ungültiger Wert: {0}.",
                        "Valor inválido: {0}."
                    }
                },
                {
                    "Se está procesando el correo. Espere a que termine.",
                    new[] {
                        "Mail is being processed. Please wait until it finishes.",
                        "Le courrier est en cours de traitement. Attendez la fin.",
                        "E-Mails werden verarbeitet. Bitte warten Sie, bis es fertig ist.",
                        "O correio está a ser processado. Aguarde até terminar."
                    }
                }
            };

        /// <summary>
        /// SaveSettings replaces appConfig and schedule with the values it just validated and
        /// wrote, so StartRun passes the scheduler what was saved rather than what was loaded at
        /// start.
        /// </summary>
        private AppConfig appConfig;
        private ScheduleConfig schedule;
        /// <summary>
        /// A single instance is changed in place by AgentChanged and the shutdown timer. T and
        /// Apply read its Language and DarkMode afresh on every call.
        /// </summary>
        private readonly AgentSettings agent;
        /// <summary>
        /// Stays null until the first StartRun. The stop button is disabled until then, and
        /// OnFormClosing checks for null before using it.
        /// </summary>
        internal SchedulerController run;

        /// <summary>
        /// BrowserTests sets and reads these fields directly on a shown form.
        /// </summary>
        internal readonly TextBox edgeUrl;
        internal readonly CheckBox openEdge;
        internal readonly TextBox chromeUrl;
        internal readonly CheckBox openChrome;
        internal readonly DateTimePicker start;
        internal readonly DateTimePicker end;
        internal readonly NumericUpDown interval;
        internal readonly TextBox recipient;
        internal readonly ComboBox language;
        internal readonly CheckBox darkMode;
        internal readonly DateTimePicker shutdownAt;
        internal readonly Button saveButton;
        internal readonly Button openButton;
        internal readonly Button startButton;
        internal readonly Button stopButton;
        internal readonly ListBox statusList;

        public MainForm() {
            appConfig = AppConfig.Load();
            schedule = ScheduleConfig.Load();
            agent = AgentSettings.Load();
            // A shutdown time already past when the window opens is dropped, not acted on.
            if (agent.ShutdownAt.HasValue && agent.ShutdownAt.Value <= DateTime.Now) {
                // Saving at once also removes the stale time from the stored settings, and the
                // picker built below then starts unticked.
                agent.ShutdownAt = null;
                agent.Save();
            }

            // Giving the form a Tag makes Apply translate its title too. Refuse and OnFormClosing
            // reuse that translated Text as their message box caption.
            Tag = "Abridor de navegadores";
            // Controls are placed by absolute pixel coordinates, so the client area is fixed in
            // size and cannot be maximized.
            ClientSize = new Size(560, 600);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            // The groups sit at y 10, 105 and 260 with heights 85, 145 and 115, ending at 95, 250
            // and 375. The buttons follow at 385, and the list runs from 420 to 590 inside the
            // 600-pixel client height.
            GroupBox browsers = Place(
                this,
                new GroupBox { Height = 85 },
                "Navegadores",
                10,
                10,
                540
            );
            Place(browsers, new Label(), "URL de Edge", 10, 25, 120);
            // A null key leaves Tag empty, so Apply never overwrites the URL the user typed.
            edgeUrl = Place(browsers, new TextBox { Text = appConfig.EdgeUrl }, null, 135, 22, 260);
            openEdge = Place(
                browsers,
                new CheckBox { Checked = appConfig.OpenEdge },
                "Abrir Edge",
                405,
                22,
                130
            );
            Place(browsers, new Label(), "URL de Chrome", 10, 55, 120);
            chromeUrl = Place(
                browsers,
                new TextBox { Text = appConfig.ChromeUrl },
                null,
                135,
                52,
                260
            );
            openChrome = Place(
                browsers,
                new CheckBox { Checked = appConfig.OpenChrome },
                "Abrir Chrome",
                405,
                52,
                130
            );

            GroupBox scheduleBox = Place(
                this,
                new GroupBox { Height = 145 },
                "Programación",
                10,
                105,
                540
            );
            Place(scheduleBox, new Label(), "Inicio", 10, 25, 240);
            // The start picker has no check box, so a start time is always present. The end picker
            // can be unticked to mean no end.
            start = Picker(scheduleBox, 22, schedule.Start, false);
            Place(scheduleBox, new Label(), "Fin", 10, 55, 240);
            end = Picker(scheduleBox, 52, schedule.End, true);
            Place(scheduleBox, new Label(), "Intervalo del informe (minutos)", 10, 85, 240);
            // The initializer sets Minimum and Maximum before Value, so a stored
            // ReportEveryMinutes must lie within 1 to 1440 or the Value setter throws.
            interval = Place(
                scheduleBox,
                new NumericUpDown {
                    Minimum = 1,
                    Maximum = 1440,
                    Value = schedule.ReportEveryMinutes
                },
                null,
                255,
                82,
                80
            );
            Place(scheduleBox, new Label(), "Destinatario", 10, 115, 240);
            recipient = Place(
                scheduleBox,
                new TextBox { Text = schedule.Recipient },
                null,
                255,
                112,
                270
            );

            GroupBox agentBox = Place(this, new GroupBox { Height = 115 }, "Agente", 10, 260, 540);
            Place(agentBox, new Label(), "Idioma", 10, 25, 240);
            language = Place(
                agentBox,
                new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList },
                null,
                255,
                22,
                150
            );
            // Item positions must match AgentSettings.Language: 0 is Spanish, and 1 to 4 follow
            // the order of the Translations arrays. The selected index is stored as the language
            // with no conversion.
            language.Items.AddRange(
                new object[] { "Español", "English", "Français", "Deutsch", "Português" }
            );
            // No handler is attached yet, so setting the stored index here does not run
            // AgentChanged.
            language.SelectedIndex = agent.Language;
            darkMode = Place(
                agentBox,
                new CheckBox { Checked = agent.DarkMode },
                "Modo oscuro",
                10,
                52,
                240
            );
            Place(agentBox, new Label(), "Apagar el agente a las", 10, 85, 240);
            shutdownAt = Picker(agentBox, 82, agent.ShutdownAt, true);

            saveButton = Place(this, new Button(), "Guardar", 10, 385, 120);
            openButton = Place(this, new Button(), "Abrir navegadores", 140, 385, 150);
            startButton = Place(this, new Button(), "Iniciar", 300, 385, 120);
            stopButton = Place(this, new Button(), "Detener", 430, 385, 120);
            statusList = Place(this, new ListBox { Height = 170 }, null, 10, 420, 540);
            // Start begins enabled and Stop disabled, so Stop cannot be clicked while run is still
            // null.
            SetRunning(false);
            // Runs after every control exists, so one walk reaches every Tag.
            Apply(this);

            saveButton.Click += delegate { SaveSettings(); };
            openButton.Click += delegate { OpenBrowsers(); };
            startButton.Click += delegate { StartRun(); };
            // Stop is enabled only after StartRun has assigned run.
            stopButton.Click += delegate { run.Stop(false); };
            // The handlers are attached only after the starting values are set, so building the
            // window does not trigger a save.
            language.SelectedIndexChanged += AgentChanged;
            darkMode.CheckedChanged += AgentChanged;
            shutdownAt.ValueChanged += AgentChanged;
            // Mono's picker raises no ValueChanged when its check box is toggled.
            shutdownAt.MouseUp += AgentChanged;

            // Checking once a second closes the window within about a second of the chosen time.
            Timer shutdownTimer = new Timer { Interval = 1000, Enabled = true };
            shutdownTimer.Tick += delegate {
                if (agent.ShutdownAt.HasValue && DateTime.Now >= agent.ShutdownAt.Value) {
                    // ShutdownAt is cleared and saved before Close, so later ticks find no value
                    // and do not call Close again.
                    shutdownAt.Checked = false;
                    AgentChanged(this, EventArgs.Empty);
                    Close();
                }
            };
            // Disposing on FormClosed stops the timer together with the window.
            FormClosed += delegate { shutdownTimer.Dispose(); };
        }

        /// <summary>
        /// Stores the key in Tag, or null for controls whose text is user data. It sets position
        /// and width, keeps the control's own height, adds the control to parent, and returns it
        /// typed as T so a field can be assigned in one expression.
        /// </summary>
        private static T Place<T>(
            Control parent,
            T control,
            string key,
            int x,
            int y,
            int width
        ) where T : Control {
            control.Tag = key;
            control.Location = new Point(x, y);
            control.Width = width;
            parent.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// With a check box, an unticked picker stands for no value.
        /// </summary>
        private static DateTimePicker Picker(
            Control parent,
            int y,
            DateTime? value,
            bool showCheckBox
        ) {
            // The picker needs some date even when no value is given. Now only fills that slot and
            // counts for nothing while the picker is unticked.
            DateTimePicker picker = Place(
                parent,
                new DateTimePicker {
                    Format = DateTimePickerFormat.Custom,
                    CustomFormat = "dd/MM/yyyy HH:mm",
                    ShowCheckBox = showCheckBox,
                    Value = value ?? DateTime.Now
                },
                null,
                255,
                y,
                180
            );
            // Checked records whether a value was given. SaveSettings and AgentChanged read it
            // back to turn an unticked picker into null.
            picker.Checked = value.HasValue;
            return picker;
        }

        /// <summary>
        /// Language 0 returns the Spanish key unchanged; any other language indexes the array at
        /// Language - 1. For example, Language 2 picks index 1, giving "Ouvrir Edge" for "Abrir
        /// Edge". A key missing from the table throws for every language except Spanish.
        /// </summary>
        private string T(string key) {
            return agent.Language == 0 ? key : Translations[key][agent.Language - 1];
        }

        /// <summary>
        /// Sets the language's text and the theme's colours on a control and all its children.
        /// Color.Empty gives a control back its normal colour.
        /// </summary>
        private void Apply(Control control) {
            // Controls without a string Tag keep their current text.
            string key = control.Tag as string;
            if (key != null) {
                control.Text = T(key);
            }
            // A date picker keeps its own colours, so its text stays readable.
            if (!(control is DateTimePicker)) {
                control.BackColor = agent.DarkMode ? Color.FromArgb(32, 32, 32) : Color.Empty;
                control.ForeColor = agent.DarkMode ? Color.Gainsboro : Color.Empty;
            }
            // Recursion reaches the controls inside each group box as well.
            foreach (Control child in control.Controls) {
                Apply(child);
            }
        }

        private void AgentChanged(object sender, EventArgs e) {
            // All three controls are read whichever one raised the event, so one handler serves
            // language, theme and shutdown time alike.
            agent.Language = language.SelectedIndex;
            agent.DarkMode = darkMode.Checked;
            agent.ShutdownAt = shutdownAt.Checked ? shutdownAt.Value : (DateTime?)null;
            agent.Save();
            // Reapplying the whole window changes the labels and colours at once, without
            // restarting.
            Apply(this);
        }

        private void AddStatus(string line) {
            // Items.Add returns the new item's index. Using it as TopIndex scrolls the list so the
            // latest line is visible.
            statusList.TopIndex = statusList.Items.Add(line);
            ActivityLog.Write(line);
        }

        private void SetRunning(bool running) {
            startButton.Enabled = !running;
            stopButton.Enabled = running;
        }

        /// <summary>
        /// Checks both URLs and the recipient, then writes config.ini and programacion.ini. The
        /// first refused field is named in a message and nothing is written.
        /// </summary>
        private bool SaveSettings() {
            string edge;
            string chrome;
            // The fields are checked in order (Edge, Chrome, then recipient). Each refusal returns
            // false, which is how StartRun knows to stop.
            if (!UrlTools.TryNormalize(edgeUrl.Text, null, out edge)) {
                return Refuse("URL de Edge");
            }
            if (!UrlTools.TryNormalize(chromeUrl.Text, null, out chrome)) {
                return Refuse("URL de Chrome");
            }
            if (!EmailTools.IsPlausible(recipient.Text)) {
                return Refuse("Destinatario");
            }

            // The stored URLs are the normalized forms from TryNormalize, not the raw box text.
            // The trimmed recipient and the interval go into both objects.
            appConfig = new AppConfig(
                edge,
                chrome,
                openEdge.Checked,
                openChrome.Checked,
                recipient.Text.Trim(),
                (int)interval.Value
            );
            appConfig.Save();
            schedule = new ScheduleConfig(
                start.Value,
                end.Checked ? end.Value : (DateTime?)null,
                (int)interval.Value,
                recipient.Text.Trim()
            );
            schedule.Save();
            return true;
        }

        /// <summary>
        /// Fills the translated template with the translated field name; in French, for example,
        /// this gives "Valeur non valide : URL d'Edge.". Returning false lets callers write return
        /// Refuse(...).
        /// </summary>
        private bool Refuse(string field) {
            MessageBox.Show(
                this,
                string.Format(T("Valor no válido: {0}."), T(field)),
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
            return false;
        }

        private void OpenBrowsers() {
            if (openEdge.Checked) {
                // Uses the raw box text without validating or saving it. Whatever Launch returns
                // becomes one status line, whether or not the browser was found.
                AddStatus(BrowserLauncher.Launch("Edge", BrowserFinder.FindEdge(), edgeUrl.Text));
            }
            if (openChrome.Checked) {
                AddStatus(
                    BrowserLauncher.Launch("Chrome", BrowserFinder.FindChrome(), chromeUrl.Text)
                );
            }
        }

        /// <summary>
        /// The run reports from its own thread, so its status lines and its end are passed to the
        /// window's thread.
        /// </summary>
        private void StartRun() {
            // Nothing starts unless every field validates and both files are written.
            if (!SaveSettings()) {
                return;
            }
            run = new SchedulerController(
                appConfig,
                schedule,
                line => Post(new Action<string>(AddStatus), line),
                () => Post(new Action<bool>(SetRunning), false)
            );
            // Stop is enabled before the run starts. The run's end callback posts
            // SetRunning(false) to enable Start again.
            SetRunning(true);
            run.Start();
        }

        /// <summary>
        /// A call that the run makes after the window has closed has nowhere to go and is dropped.
        /// </summary>
        private void Post(Delegate method, object argument) {
            try {
                // BeginInvoke only queues the call and returns, so the run's thread does not wait
                // for the window. It throws InvalidOperationException once the window's handle no
                // longer exists.
                BeginInvoke(method, argument);
            }
            catch (InvalidOperationException) {
            }
        }

        /// <summary>
        /// The window stays open while mail is being processed; otherwise a running schedule is
        /// stopped, closing its browsers and Outlook.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (run != null && run.IsRunning) {
                if (run.IsProcessingMail) {
                    e.Cancel = true;
                    MessageBox.Show(
                        this,
                        T("Se está procesando el correo. Espere a que termine."),
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                    return;
                }
                // A run that is not processing mail is stopped before the close goes ahead.
                run.Stop(false);
            }
            base.OnFormClosing(e);
        }
    }
}
