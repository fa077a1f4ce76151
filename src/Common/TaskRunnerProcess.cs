/*
 * Runs a local program with the set command, arguments, working directory, extra environment
 * variables and optional timeout, passing each output and error line to callbacks as it arrives.
 * Callers set the properties first and then call ExecuteCommand, which returns true only when the
 * process exits with code 0. A failure to start and a timeout both give result code -999, with the
 * reason sent to the error callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuaraNo.Common.TaskRunner.Common;

public class TaskRunnerProcess {
    public virtual string Command { get; set; }
    public virtual string Parameters { get; set; }
    public virtual string Workdirectory { get; set; }
    public virtual Dictionary<string, string> Environment { get; set; }
    public virtual int? Timeout { get; set; }

    public virtual bool ExecuteCommand(out int resultCode, string stdin, Action<string> onStdOut, Action<string> onStdErr) {
        // trap records that an exception reached the catch, so the finally block does not query a
        // process that may never have started.
        bool res = false;
        bool trap = false;
        // The using declaration disposes the process only after the finally block, so HasExited,
        // ExitCode and Kill there still work on a live object.
        using var proc = new Process() { EnableRaisingEvents = false };
        try {

            proc.StartInfo.FileName = Command;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.ErrorDialog = false;
            proc.StartInfo.UseShellExecute = false;

            if (!string.IsNullOrEmpty(Parameters)) {
                proc.StartInfo.Arguments = Parameters;
            }
            if (!string.IsNullOrEmpty(Workdirectory)) {
                proc.StartInfo.WorkingDirectory = Workdirectory;
            }
            if (Environment != null) {
                foreach (var env in Environment) {
                    // A key already present in the inherited environment makes Add throw, which
                    // the catch below turns into result code -999.
                    proc.StartInfo.Environment.Add(env.Key, env.Value);
                }
            }

            proc.StartInfo.RedirectStandardOutput = true;
            proc.OutputDataReceived += (object sender, DataReceivedEventArgs args) => {
                // Data is null once the stream closes; that end marker is dropped instead of being
                // passed on.
                var dataLine = args?.Data;
                if (dataLine != null) {
                    onStdOut?.Invoke(dataLine);
                }
            };

            proc.StartInfo.RedirectStandardError = true;
            proc.ErrorDataReceived += (object sender, DataReceivedEventArgs args) => {
                var dataLine = args?.Data;
                if (dataLine != null) {
                    onStdErr?.Invoke(dataLine);
                }
            };

            // Without stdin text the input is not redirected and the child inherits standard
            // input.
            if (stdin != null) {
                proc.StartInfo.RedirectStandardInput = true;

            }

            proc.Start();
            // One line is written and input is closed, so a process that reads until end of input
            // ends too.
            if (stdin != null) {
                proc.StandardInput.WriteLine(stdin);
                proc.StandardInput.Flush();
                proc.StandardInput.Close();
            }
            // Line reading starts after the input is written; the handlers run on thread-pool
            // threads, so callbacks may be called concurrently with the caller.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // Timeout is in milliseconds, as WaitForExit(int) expects. A null or non-positive
            // value waits with no limit. A timed wait that ends in time waits again without limit,
            // so that the last output lines are read too.
            if (Timeout > 0) {
                if (proc.WaitForExit(Timeout.Value)) {
                    proc.WaitForExit();
                }
            } else {
                proc.WaitForExit();
            }

        } catch (Exception ex) {
            res = false;
            trap = true;
            onStdErr?.Invoke(ex.Message);
            onStdErr?.Invoke(ex.StackTrace);
        } finally {
            // resultCode is an out parameter, so each branch here assigns it.
            if (trap) {
                res = false;
                resultCode = -999;
            } else {
                // The process can still be running here only when the timed wait ran out.
                if (!proc.HasExited) {
                    proc.Kill();
                    onStdErr?.Invoke("Process was killed by TaskRunner due to timeout.");
                    res = false;
                    resultCode = -999;
                } else {
                    resultCode = proc.ExitCode;
                    // Example: exit code 0 gives true, while exit code 2 gives false with
                    // resultCode 2.
                    res = resultCode == 0;
                }
            }
        }

        return res;
    }
}
