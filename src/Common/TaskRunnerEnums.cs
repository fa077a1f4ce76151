/*
 * Option sets for task logging, failure handling and scheduling. Only SchedularCatchup has a
 * member with value 0, so a default value of the other three matches no named member.
 */
namespace QuaraNo.Common.TaskRunner.Common;

public enum TaskLogging {
    All = 1,
    IgnoreAll = 2,
    OnErrorLast5Lines = 3,
    OnErrorAll = 4
}
public enum RunFailedHandling {
    Ignore = 1,
    Break = 2,
    Cancel = 3
}

public enum SchedularCatchup {
    Gainup = 0,
    Latest = 1
}
public enum SchedularTerm {
    Annual = 1,
    Monthly = 2,
    Weekly = 3,
    Daily = 4,
    Hourly = 5,
    Minute = 6,
    Seconds = 7,
    Milliseconds = 8
}
