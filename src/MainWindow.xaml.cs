/*
 * Enables Windows virtualization features by running a fixed list of shell commands, then offers a
 * restart. When the window loads, its handler moves the work to a thread-pool thread. There,
 * RunCommands passes each entry of lsCommands to RunCommand, which runs it through cmd /C and
 * returns its exit code, or -1 if launching or waiting throws. Afterwards, the handler returns to
 * the UI thread through Dispatcher.Invoke. It fills the progress bar, reports failure or offers a
 * restart, and then ends the process.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Windows;
using System.Threading;
namespace EnableHyper_V
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private static bool RunCommands()
        {
            // Commands run one at a time, in list order. A failing command does not stop the ones
            // after it, but the result is true only if every command returned 0 or 3010 (success,
            // restart needed).
            bool succeeded = true;
            foreach (string command in lsCommands)
            {
                int exitCode = RunCommand(command);
                succeeded &= exitCode == 0 || exitCode == 3010;
            }
            return succeeded;
        }

        private static int RunCommand(string cmd)
        {
            try
            {
                using Process proc = new Process
                {
                    StartInfo = { 
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        FileName = "cmd",
                        Arguments = @"/C " + cmd,
                        UseShellExecute = false,
                        CreateNoWindow=true,
                        Verb = "runas",
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };


                CountdownEvent countDown = new CountdownEvent(2);
                StringBuilder sb = new StringBuilder();
                // Handlers must be attached before Start and the Begin*ReadLine calls, or early
                // lines could be missed. Both handlers can run on different threads and write to
                // the same StringBuilder.
                proc.OutputDataReceived += (sender, outLine) =>
                {
                    if (outLine.Data != null)
                    {
                        try
                        {
                            sb.AppendLine("OUT: " + outLine.Data);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Exception: {0}", ex.ToString());
                        }
                    }
                    else
                    {
                        countDown.Signal();
                    }
                };

                proc.ErrorDataReceived += (sender, outLine) =>
                {
                    if (outLine.Data != null)
                    {
                        try
                        {
                            sb.AppendLine("ERR" + outLine.Data);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Exception: {0}", ex.ToString());
                        }
                    }
                    else
                    {
                        countDown.Signal();
                    }
                };

                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // The 15000 ms limit applies only to WaitForExit, and its result is not checked.
                // countDown.Wait has no limit, so ExitCode is read after both streams have ended.
                int timeout = 15000;
                proc.WaitForExit(timeout);
                countDown.Wait();
                return proc.ExitCode;
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occured while launching proc: {0} , {1}", cmd, e.ToString());
            }
            // Reached only when an exception was caught. RunCommands treats -1 as a failure
            // because it is neither 0 nor 3010.
            return -1;
        }

        /// <summary>
        /// Order of the commands: the Hyper-V feature, then the Virtual Machine Platform, both with
        /// /All so parent features are enabled too and /NoRestart to defer the reboot. Then bcdedit
        /// sets the hypervisor to launch at boot.
        /// </summary>
        private static List<string> lsCommands = new List<string>{ "dism.exe /Online /Enable-Feature:Microsoft-Hyper-V /All /NoRestart",
        @"dism.exe /Online /Enable-Feature:VirtualMachinePlatform /All /NoRestart",
            @"bcdedit /set hypervisorlaunchtype auto"};


        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(obj =>
            {
                bool succeeded = RunCommands();
                String message = "The process completed successfully.\nWould you like to restart your PC for the changes to take effect?";
                Dispatcher.Invoke(new Action(() =>
                {
                    mProgressBar.IsIndeterminate = false;
                    mProgressBar.Value = 100;
                    mProgressBarValue.Content = "100%";
                    mProgressBarValue.Visibility = Visibility.Visible;
                    if (!succeeded)
                    {
                        System.Windows.Forms.MessageBox.Show("One or more commands failed, so Hyper-V may not be enabled.", "BrilaLix");
                    }
                    // The restart is offered only when every command succeeded.
                    else if (System.Windows.Forms.MessageBox.Show(message, "BrilaLix", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK)
                    {
                        // /r /t 0 restarts the machine at once, with no delay.
                        System.Diagnostics.Process.Start("shutdown.exe", "/r /t 0");
                    }
                    else
                    {
                        Console.WriteLine("User chose not to restart");
                    }
                    // The app exits whether or not the user chose to restart, with 1 if a command failed.
                    Environment.Exit(succeeded ? 0 : 1);
                    
                }));
            });

        }
    }
}
