/*
 * Plain settings holder for sending mail: host, optional port and TLS flag, login credentials,
 * sender and a recipient list.
 */
using System.Collections.Generic;

namespace QuaraNo.Common.TaskRunner.Common;

public class EmailConfig {
    public string Hostname { get; set; }
    public int? Port { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string From { get; set; }
    public List<string> To { get; set; }
    public bool? Tls { get; set; }
}
