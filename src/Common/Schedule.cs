/*
 * Scheduling data: the last run time, how missed runs are caught up, a term with a quantity, and
 * day-of-week and time-of-day windows. Every field is nullable, so an unset value differs from a
 * default one.
 */
using System;
using System.Collections.Generic;

namespace QuaraNo.Common.TaskRunner.Common;

public class Schedule {

    public virtual DateTime? LastRunOn { get; set; }
    public virtual SchedularCatchup? Catchup { get; set; }

    public virtual SchedularTerm? Term { get; set; }
    public virtual uint? Quantity { get; set; }

    public virtual List<ScheduleLimitation> Limitations { get; set; }

}

public class ScheduleLimitation {
    public virtual DayOfWeek? Day { get; set; }
    public virtual TimeSpan? TimeStart { get; set; }
    public virtual TimeSpan? TimeEnd { get; set; }
}
