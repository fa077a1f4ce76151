/*
 * Minimal run outcome: a label and a nullable success flag that can stay unset.
 */
namespace QuaraNo.Common.TaskRunner.Common;

public class TaskRunResult {

    public virtual bool? Succes { get; set; }
    public virtual string Label { get; set; }
}
