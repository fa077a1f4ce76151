/*
 * Describes one configured task: shared settings for failure handling, environment, logging and
 * reporting, a section per task kind, and nested child Tasks forming a tree. Parent links a child
 * back to its enclosing task and is excluded from both data-contract and YAML serialization, so
 * writing the tree out does not loop back through the parent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.TaskRunner.Tasks;
using YamlDotNet.Serialization;

namespace QuaraNo.Common.TaskRunner.Common;

public class RunnerTask {

    /// <summary>
    /// Give it a uniq name
    /// </summary>
    public string Name { get; set; }
    public string Description { get; set; }
    public RunFailedHandling? Fail { get; set; }
    public Dictionary<string, string> Environment { get; set; }
    /// <summary>
    /// Logging is OnErrorAll whenever nothing else is assigned after construction.
    /// </summary>
    public TaskLogging? Logging { get; set; } = TaskLogging.OnErrorAll;
    public bool? LogResult { get; set; }
    public Reporting? Reporting { get; set; }


    // Task section
    public ShellTask Shell { get; set; }
    public DiskSpaceShellTask Freespace { get; set; }
    public DehydratedTask Dehydrated { get; set; }
    public SshShellTask Ssh { get; set; }
    public RsyncTask Rsync { get; set; }
    public CertificateTask Certificates { get; set; }

    public List<RunnerTask> Tasks { get; set; }

    [IgnoreDataMember]
    [YamlIgnore]
    public virtual RunnerTask Parent { get; set; }
}
