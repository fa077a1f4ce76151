/*
 * Runs shell commands on a remote host through SSH.NET and streams their output to callbacks, a
 * log, and optionally a plain or gzip-compressed local file. Configuration is fluent: SetUser must
 * come before any authentication method, since those read the stored user, and authentication
 * methods must be added before Connect, which builds the connection from them. A command list runs
 * in order and stops at the first nonzero exit status. The SshClient is kept in a field that
 * Connect, CreateCommand and the run methods share, and Dispose disconnects and releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace QuaraNo.Common.TaskRunner.Tasks;

public partial class SshTaskRunnerProcess : IDisposable {

    /// <summary>
    /// The environment supplies template expansion for the user, file paths and commands, and the
    /// cancellation token used when connecting and reading.
    /// </summary>
    public SshTaskRunnerProcess(TaskRunnerEnvironment environment) {
        _environment = environment;
    }
    protected readonly TaskRunnerEnvironment _environment;
    protected string _user;
    /// <summary>
    /// Kept in call order and handed to the connection in that order by GetClient.
    /// </summary>
    protected List<AuthenticationMethod> _authenticationMethods = new();
    protected ConnectionInfo _connectionInfo;
    protected SshClient _sshClient;
    /// <summary>
    /// Null until SetCommandTimeout is called; each remote command gets this timeout only when it
    /// is positive.
    /// </summary>
    protected int? _timeoutInSeconds;

    protected bool _verbose;
    protected ILogger _logger;

    public virtual SshTaskRunnerProcess SetVerbose(bool verbose) {
        _verbose = verbose;
        return this;
    }
    public virtual SshTaskRunnerProcess SetLogging(ILogger logger) {
        _logger = logger;
        return this;
    }
    public virtual SshTaskRunnerProcess SetUser(string user) {
        // The user name is template-expanded before it is stored.
        _user = _environment.ProcessTemplate(user);
        return this;
    }
    public virtual SshTaskRunnerProcess SetCommandTimeout(int timeoutInSeconds) {
        _timeoutInSeconds = timeoutInSeconds;
        return this;
    }
    public virtual SshTaskRunnerProcess AddPasswordAuthentication(string password) {
        // Authentication methods take the user at creation, so a later SetUser does not change
        // methods already added.
        if (string.IsNullOrEmpty(_user)) {
            throw new NullReferenceException("User is not set");
        }
        // A null or empty password adds nothing, and the call still returns this for chaining.
        if (password?.Length > 0) {
            _authenticationMethods.Add(
                new PasswordAuthenticationMethod(_user, password)
            );
        }
        return this;
    }
    public virtual SshTaskRunnerProcess AddHomeFolderPrivateKeyAuthentication() {
        if (string.IsNullOrEmpty(_user)) {
            throw new NullReferenceException("User is not set");
        }
        //$HOME/.ssh/id_ed25519
        //$HOME/.ssh/id_rsa

        AttemptAddPrivateKeyFile("${HOME}/.ssh/id_ed25519");
        AttemptAddPrivateKeyFile("${HOME}/.ssh/id_rsa");

        return this;
    }

    /// <summary>
    /// Each call replaces the stored connection info and client; a null port means the standard SSH
    /// port 22.
    /// </summary>
    public virtual SshClient GetClient(string host, int? port) {
        _connectionInfo = new ConnectionInfo(
            host,
            port ?? 22,
            _user, _authenticationMethods.ToArray());
        _sshClient = new SshClient(_connectionInfo);
        return _sshClient;
    }

    public virtual void Dispose() {
        // The lock keeps concurrent Dispose calls apart, and clearing the field makes a second
        // call do nothing.
        lock (this) {
            if (_sshClient?.IsConnected ?? false) {
                _sshClient.Disconnect();
            }
            if (_sshClient != null) {
                _sshClient.Dispose();
                _sshClient = null;
            }
        }
    }

    public virtual async Task Connect(string host, int? port) {
        var client = GetClient(host, port);
        // The environment's token can abort the connect attempt; without one the connect cannot be
        // cancelled.
        await client.ConnectAsync(_environment.CancellationToken ?? CancellationToken.None);
    }

    public virtual void Disconnect() {
        if (_sshClient?.IsConnected ?? false) {
            _sshClient.Disconnect();
        }
    }

    public virtual SshCommand CreateCommand(string commandText) {
        // Requires an earlier GetClient or Connect, since _sshClient is null until then.
        return _sshClient.CreateCommand(commandText);
    }

    protected virtual void LogOutput(string line) {
        // Nothing is logged unless verbose, and with no logger the lines go to the console.
        if (_verbose) {
            if (_logger != null) {
                _logger.LogInformation(line);
            } else {
                Console.WriteLine(line);
            }
        }
    }

    public virtual async Task<int> RedirectCommandWithGzipToFile(
            TaskRunnerEnvironment environment,
            string outputFile,
            List<string> commands,
            Action<string> onStdErr) {

        // The output file is created or truncated; the writer, gzip stream and file stream close
        // in reverse order once the commands finish, which flushes and completes the compressed
        // data.
        using (var fileStream = new FileStream(environment.ProcessTemplate(outputFile), FileMode.Create)) {
            using (var zipStream = new GZipStream(fileStream, CompressionLevel.Optimal)) {
                using (var stream = new StreamWriter(zipStream)) {
                    // Standard output is written to the file and also sent to the verbose log; a
                    // null onStdErr sends error lines to that log instead.
                    return await ExecuteCmdAsync(environment, commands, stream, (stdout) => {
                        LogOutput(stdout);
                    },
                    onStdErr ?? ((stderr) => {
                        LogOutput(stderr);
                    }));
                }
            }
        }

    }

    public virtual async Task<int> RedirectCommandToFile(
        TaskRunnerEnvironment environment,
        string outputFile,
        List<string> commands,
        Action<string> onStdErr) {
        using (var fileStream = new FileStream(environment.ProcessTemplate(outputFile), FileMode.Create)) {
            using (var stream = new StreamWriter(fileStream)) {
                // Same flow as the gzip variant, but the file holds uncompressed text.
                return await
                    ExecuteCmdAsync(environment, commands, stream, (stdout) => {
                        LogOutput(stdout);
                    },
                    onStdErr ?? ((stderr) => {
                        LogOutput(stderr);
                    }));

            }
        }
    }
    public virtual async Task<int> RedirectCommand(
        TaskRunnerEnvironment environment,
        List<string> commands,
        Action<string> onStdOut,
        Action<string> onStdErr) {

        // With no file writer, each line goes to the caller's callback first and then to the
        // verbose log.
        return await
            ExecuteCmdAsync(
                environment,
                commands,
                null,
                (stdOut) => {
                    onStdOut?.Invoke(stdOut);
                    LogOutput(stdOut);
                },
                (stdErr) => {
                    onStdErr?.Invoke(stdErr);
                    LogOutput(stdErr);
                });
    }

    protected virtual async Task<int> ExecuteCmdAsync(
        TaskRunnerEnvironment environment,
        List<string> commands,
        StreamWriter writer,
        Action<string> onStdOut,
        Action<string> onStdErr) {

        // Uses the client from Connect or GetClient; the commands run one after another on it.
        var client = _sshClient;

        foreach (var c in commands) {

            // Each command is template-expanded, and with a null environment the text runs
            // unchanged.
            var cmd = environment?.ProcessTemplate(c) ?? c;

            // A null, zero or negative timeout leaves the command's own default timeout in place.
            var sshCommand = await ExecuteCommandAsync(client, cmd, (_timeoutInSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : null),
                writer,
                onStdOut,
                onStdErr
                );
            // A null status or 0 moves on to the next command. Example: statuses 0, 3, 0 return 3,
            // and the third command never runs.
            var code = sshCommand?.ExitStatus;
            if (code != null) {
                if (code != 0) {
                    return code.Value;
                }
            }
        }
        // An empty command list also returns 0.
        return 0;
    }

    protected virtual async Task<SshCommand> ExecuteCommandAsync(SshClient client,
        string commandText,
        TimeSpan? timeout,
        StreamWriter writer,
        Action<string> onStdOut,
        Action<string> onStdErr) {
        SshCommand cmd = client.CreateCommand(commandText);
        try {
            var cancellationToken = _environment.CancellationToken ?? CancellationToken.None;
            if (timeout is { TotalSeconds: > 0 } t) {
                cmd.CommandTimeout = t;
            }

            // Both output streams are read alongside the running command, with standard output
            // also copied to the optional file writer.
            var outputWait = ReadOutputAsync(cmd.OutputStream, onStdOut, writer);
            var errorWait = ReadOutputAsync(cmd.ExtendedOutputStream, onStdErr, null);
            var commandWait = cmd.ExecuteAsync();
            // Awaits all three without blocking the calling thread. Cancellation throws here, and
            // the command is still disposed by the finally block.
            await Task.WhenAll(outputWait, errorWait, commandWait).WaitAsync(cancellationToken);
            return cmd;
        } finally {
            cmd?.Dispose();
        }
    }


    async Task ReadOutputAsync(Stream input, Action<string> onOutput, StreamWriter optionalWriter) {

        var cancellationToken = _environment.CancellationToken ?? CancellationToken.None;
        // The reader leaves the SSH stream open, detects encoding from a byte order mark, and uses
        // default buffering.
        using (var reader = new StreamReader(input, null, true, -1, true)) {
            while (true) {
                // Cancellation makes this read throw, which ends the read task and surfaces
                // through the combined wait.
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line == null) {
                    break;
                }
                if (optionalWriter != null) {
                    // Each line reaches the file before the callback sees it.
                    optionalWriter.WriteLine(line);
                }
                onOutput?.Invoke(line);
            }
        }
    }
}
