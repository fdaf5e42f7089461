/*
 * Runs as a single-instance launcher that handles an update handshake through marker files in a
 * shared data folder before it starts the ovd-edc client. Main holds a named mutex and refuses to
 * continue if ovd-edc is already running. If a ready file exists, it asks the user whether to
 * install the version named in that file. On acceptance, RunUpdateWizard starts a Task Scheduler
 * task and shows a modal dialog until the updater writes the success file or the timeout passes.
 * Every path past the two refusal checks ends in LaunchOVD, which starts the client and exits the
 * process, while Log appends bilingual lines to a size-capped log.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace syvaRio
{
    static class Program
    {
        /// <summary>
        /// The folder sits under CommonApplicationData so the launcher and the scheduled updater
        /// can share it: ReadyFile holds the target version text, and the mere existence of
        /// SuccessFile marks a finished update.
        /// </summary>
        private static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "telvinex");
        private static readonly string ReadyFile = Path.Combine(DataRoot, "update.ready");
        private static readonly string SuccessFile = Path.Combine(DataRoot, "update.success");
        private static readonly string LogFile = Path.Combine(DataRoot, "telvinex_debug.log");
        private static readonly string LogBackup = Path.Combine(DataRoot, "telvinex_debug.log.old");
        private static readonly string IconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telvinex.ico");
        /// <summary>
        /// Bounds the polling loop in RunUpdateWizard; at one check per second, 30 minutes allows
        /// about 1800 checks.
        /// </summary>
        private static readonly TimeSpan UpdateTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Chosen once from the UI culture and used for every message box and dialog text, while
        /// log lines always carry both languages.
        /// </summary>
        private static bool _isFrench = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("fr", StringComparison.OrdinalIgnoreCase);

        private const string AppDir = @"C:\Program Files\OVD\Enterprise Desktop Client";
        private const string AppExe = @"C:\Program Files\OVD\Enterprise Desktop Client\ovd-edc.exe";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The Global prefix makes the name visible across sessions; initiallyOwned is false,
            // so ownership comes only from WaitOne.
            using (Mutex mutex = new Mutex(false, "Global\\syvaRio_Mutex"))
            {
                // A zero timeout tests without blocking, so a second launcher shows the notice at
                // once instead of waiting for the first to finish.
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show(_isFrench ? "Le lanceur telvinex est déjà ouvert ou en cours de mise à jour." : "The telvinex launcher is already open or being updated.", "telvinex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Matches the process name without its extension; any running client blocks the
                // launch, and the update prompt is never reached.
                if (Process.GetProcessesByName("ovd-edc").Length > 0)
                {
                    MessageBox.Show(_isFrench ? "telvinex est déjà en cours d'exécution." : "telvinex is already running.", "telvinex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // A success file left by an earlier run is reported here, and
                // ShowSuccessNotification deletes it so the notice is not repeated.
                if (File.Exists(SuccessFile))
                {
                    ShowSuccessNotification();
                }

                if (File.Exists(ReadyFile))
                {
                    // Keeps Unknown if the read fails; an empty file yields an empty version after
                    // Trim.
                    string targetVersion = "Unknown";
                    try { targetVersion = File.ReadAllText(ReadyFile).Trim(); } catch { }

                    if (PromptForUpdate(targetVersion))
                    {
                        Log("INFO", $"Launching wizard for version {targetVersion}", $"Lancement de l'assistant pour version {targetVersion}");
                        
                        // Delete ready file right before running wizard to prevent loops if cancelled
                        try { if (File.Exists(ReadyFile)) File.Delete(ReadyFile); } catch { }
                        
                        // True only when the task was started and the success file appeared in
                        // time; that notification also removes the file, so the next start does
                        // not report it again.
                        if (RunUpdateWizard())
                        {
                            ShowSuccessNotification();
                        }
                        
                        LaunchOVD();
                        return;
                    }
                    // Declining leaves ReadyFile in place, so the same prompt appears on the next
                    // start.
                    Log("INFO", $"Update {targetVersion} declined by user", $"Mise à jour {targetVersion} refusée par l'utilisateur");
                }

                // Forward to OVD without showing success notification
                LaunchOVD();
            }
        }

        /// <summary>
        /// Swallows every exception so that logging can never stop the launch. Once the file
        /// exceeds 1048576 bytes, it is renamed to the .old name, replacing any previous backup,
        /// and a new log starts with a rotation notice, so only one backup is ever kept.
        /// </summary>
        static void Log(string level, string en, string fr)
        {
            try
            {
                if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 1048576L) // 1 MB
                {
                    try
                    {
                        if (File.Exists(LogBackup)) File.Delete(LogBackup);
                        File.Move(LogFile, LogBackup);
                    }
                    catch
                    {
                        // If the move fails, the current log is discarded instead; if this delete
                        // also throws, the outer catch drops the line being written.
                        File.Delete(LogFile);
                    }
                    string rotatedLine = string.Format("{0:yyyy-MM-dd HH:mm:ss} | SYSTEM    | WARN  | Log rotated (1MB), old copy saved / Journal réinitialisé (1 Mo), copie sauvegardée{1}", DateTime.Now, Environment.NewLine);
                    File.WriteAllText(LogFile, rotatedLine);
                }

                string dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // PadRight pads but never truncates, so SUCCESS, at seven characters, overruns the
                // six-wide level column by one.
                string paddedSource = "LAUNCHER".PadRight(10);
                string paddedLevel = level.PadRight(6);
                string logLine = $"{dt} | {paddedSource} | {paddedLevel} | {en} / {fr}{Environment.NewLine}";
                // Append creates the file if needed, and FileShare.ReadWrite allows another
                // process to keep the log open while this line is written.
                using (FileStream fs = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(logLine);
                }
            }
            catch { }
        }


        /// <summary>
        /// Any result other than Yes counts as declining.
        /// </summary>
        static bool PromptForUpdate(string version)
        {
            string title = _isFrench ? "telvinex Mise à jour disponible" : "telvinex Update Available";
            string message = _isFrench 
                ? $"Une mise à jour vers telvinex version {version} est prête.\n\nSouhaitez-vous l'installer maintenant ?"
                : $"An update to telvinex version {version} is available.\n\nWould you like to install it now ?";
            
            DialogResult result = MessageBox.Show(
                message,
                title,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            
            return result == DialogResult.Yes;
        }

        /// <summary>
        /// All work runs in the Shown handler, so the dialog is visible before schtasks starts, and
        /// its awaits keep the UI thread pumping so the marquee animates. The handler closes the
        /// form on every path, which ends ShowDialog, and only then is the captured updateTriggered
        /// flag read.
        /// </summary>
        static bool RunUpdateWizard()
        {
            bool updateTriggered = false;

            Form progressForm = new Form
            {
                Text = "telvinex Setup",
                Size = new Size(450, 160),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false,
                ControlBox = false,
                TopMost = true,
                BackColor = SystemColors.Window,
                ShowIcon = false
            };

            Font systemFont = SystemFonts.MessageBoxFont;

            Label lblStatus = new Label
            {
                Text = _isFrench 
                    ? "Mise à jour importante en cours. Cette opération peut prendre quelques minutes. Veuillez ne pas fermer cette fenêtre."
                    : "An important update is in progress. This may take several minutes to complete. Please do not close this window.",
                Top = 20,
                Left = 25,
                Width = 400,
                Height = 45,
                Font = systemFont,
                ForeColor = SystemColors.WindowText
            };

            ProgressBar progressBar = new ProgressBar
            {
                Top = 75,
                Left = 25,
                Width = 385,
                Height = 18,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25
            };

            progressForm.Controls.Add(lblStatus);
            progressForm.Controls.Add(progressBar);

            progressForm.Shown += async (s, e) =>
            {
                try
                {
                    Process p = new Process();
                    // The query exits with 0 when the task exists; waiting on a pool thread keeps
                    // the modal dialog responsive.
                    p.StartInfo = new ProcessStartInfo("schtasks", @"/query /tn ""telvinex\telvinex_Updater""") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
                    p.Start();
                    await Task.Run(() => p.WaitForExit());
                    int exitCode = p.ExitCode;
                    p.Dispose();
                    if (exitCode == 0)
                    {
                        // The run command only asks Task Scheduler to start the task and does not
                        // wait for the updater, so completion is detected below by polling for the
                        // success file.
                        ProcessStartInfo psi = new ProcessStartInfo("schtasks", @"/run /tn ""telvinex\telvinex_Updater""");
                        psi.CreateNoWindow = true;
                        psi.UseShellExecute = false;
                        Process.Start(psi).Dispose();
                        Log("INFO", "Update signal sent to schtasks", "Signal de mise à jour envoyé à schtasks");
                        updateTriggered = true;
                    }
                    else
                    {
                        // Any non-zero exit code is treated as a missing task; updateTriggered
                        // stays false, so Main goes straight to LaunchOVD.
                        Log("ERROR", "Task 'telvinex\\telvinex_Updater' is missing from Task Scheduler", "La tâche 'telvinex\\telvinex_Updater' est absente du Planificateur");
                        MessageBox.Show(_isFrench ? "telvinex ne peut pas être mis à jour. Veuillez contacter le support technique." : "telvinex cannot be updated. Please contact technical support.", "telvinex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        progressForm.Close();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // This path, such as schtasks failing to start, closes the dialog without
                    // showing the user a message, and the update counts as not done.
                    Log("ERROR", "schtasks trigger failed - " + ex.Message, "Échec schtasks - " + ex.Message);
                    progressForm.Close();
                    return;
                }

                // Polls once a second until the updater creates the success file; an update that
                // fails or outlasts UpdateTimeout closes the dialog and is not reported as a success.
                DateTime deadline = DateTime.Now + UpdateTimeout;
                while (!File.Exists(SuccessFile))
                {
                    if (DateTime.Now > deadline)
                    {
                        Log("ERROR", "Update did not finish in time", "La mise à jour ne s'est pas terminée à temps");
                        updateTriggered = false;
                        break;
                    }
                    await Task.Delay(1000);
                }
                // Runs both after success and after the timeout break, and ends the ShowDialog
                // call in RunUpdateWizard.
                progressForm.Close();
            };

            progressForm.ShowDialog();

            // Reports that the task was started and wrote the success file before the timeout.
            return updateTriggered;
        }

        static void ShowSuccessNotification()
        {
            // Deleting first makes the notice one-shot per success file; if the delete fails, the
            // same notice appears again on the next start.
            if (File.Exists(SuccessFile))
            {
                try { File.Delete(SuccessFile); } catch { }
            }
            MessageBox.Show(_isFrench ? "telvinex a été mis à jour avec succès !" : "telvinex has been successfully updated!", "telvinex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Log("SUCCESS", "Success notification displayed", "Notification de succès affichée");
        }

        static void LaunchOVD()
        {
            // The client path is fixed, and the working directory is set to its folder so the
            // client starts from its own install location.
            if (File.Exists(AppExe))
            {
                Log("INFO", "Launching OVD application and exiting", "Lancement de l'application OVD et fermeture");
                ProcessStartInfo psiOVD = new ProcessStartInfo(AppExe);
                psiOVD.WorkingDirectory = AppDir;
                Process.Start(psiOVD);
            }
            else
            {
                Log("ERROR", "OVD executable not found", "Exécutable OVD introuvable");
                MessageBox.Show(_isFrench ? "Application OVD introuvable." : "OVD application not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Ends the launcher whether the client started or the error was shown, so control
            // never returns to Main's using block.
            Environment.Exit(0);
        }
    }
}
