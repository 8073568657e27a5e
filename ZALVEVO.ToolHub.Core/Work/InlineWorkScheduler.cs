namespace ZALVEVO.ToolHub.Core.Work;

public interface IWorkScheduler
{
    Task RunAsync(Func<Task> work);
}

/// <summary>
/// Runs the work at once on the caller's context.
/// </summary>
public sealed class InlineWorkScheduler : IWorkScheduler
{
    public Task RunAsync(Func<Task> work) => work();
}
