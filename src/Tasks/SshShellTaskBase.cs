/*
 * Connection settings shared by the SSH tasks: host, port, user, password, key path, command
 * timeout and verbose flag, all optional.
 */
namespace QuaraNo.Common.TaskRunner.Tasks
{
    public abstract class SshShellTaskBase
    {
        public virtual string Host { get; set; }
        public virtual int? Port { get; set; }

        public virtual string User { get; set; }

        public virtual string Password { get; set; }

        public virtual int? Timeout { get; set; }

        public virtual string Certificate { get; set; }

        public virtual bool? Verbose { get; set; }
    }
}
