using System;
using System.IO;
using QuaraNo.Common.IO;
using Renci.SshNet;

namespace QuaraNo.Common.TaskRunner.Tasks;

public partial class SshTaskRunnerProcess {

    /// <summary>
    /// SetUser must come first, as for the other authentication methods.
    /// </summary>
    public virtual SshTaskRunnerProcess AddPrivateKeyAuthentication(FileInfo privateKeyFile) {
        if (string.IsNullOrEmpty(_user)) {
            throw new NullReferenceException("User is not set");
        }
        _authenticationMethods.Add(
            new PrivateKeyAuthenticationMethod(_user, new PrivateKeyFile(privateKeyFile.FullName))
        );
        return this;
    }

    /// <summary>
    /// The path is expanded with the environment's templates; a missing file adds nothing.
    /// </summary>
    public virtual SshTaskRunnerProcess AttemptAddPrivateKeyFile(string path) {
        if (PathHelpers.FileInfo(_environment.ProcessTemplate(path)) is { } privateKeyFile) {
            AddPrivateKeyAuthentication(privateKeyFile);
        }
        return this;
    }
}
