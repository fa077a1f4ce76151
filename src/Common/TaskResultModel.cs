/*
 * Extends the generic result with log text, a label and a reporting mode, while Results nests
 * child results to form a tree.
 */
using System.Collections.Generic;

namespace QuaraNo.Common.TaskRunner.Common;

public class TaskResultModel<T> : ResultModel<T> {

    public virtual string Log { get; set; }
    public virtual string Label { get; set; }
    public virtual Reporting? Reporting { get; set; }
    public virtual List<TaskResultModel<string>> Results { get; set; }



}
