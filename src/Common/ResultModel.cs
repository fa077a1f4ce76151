/*
 * Generic outcome container: Data carries the payload, Succes flags the outcome, and Error, Errors
 * and Message carry text.
 */
using System.Collections.Generic;

namespace QuaraNo.Common.TaskRunner.Common;

public class ResultModel<T> {

    public virtual T Data { get; set; }
    public virtual bool Succes { get; set; }
    public virtual string Error { get; set; }
    public virtual List<string> Errors { get; set; }
    public virtual string Message { get; set; }

}
