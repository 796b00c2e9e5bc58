namespace GenieTake.App.ViewModels;

/// <summary>
/// Puts each posted message onto the context it is wrapping and reports what the message threw, instead of
/// letting the exception take the thread or the process down.
/// </summary>
/// <remarks>
/// Report, never ignore: what a process ought to do about an exception no action anticipated is to say so and keep running.
/// <para>
/// A sent message is passed through unchanged: its caller is waiting for it and sees the exception itself.
/// </para>
/// </remarks>
public sealed class ReportingSynchronizationContext : SynchronizationContext
{
    private readonly SynchronizationContext inner;
    private readonly Action<Exception> report;

    public ReportingSynchronizationContext(SynchronizationContext inner, Action<Exception> report)
    {
        this.inner = inner;
        this.report = report;
    }

    /// <summary>
    /// The exception is caught and reported on the inner context's thread. If report itself throws,
    /// that exception is not caught here.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state) => inner.Post(s =>
    {
        try
        {
            d(s);
        }

        catch (Exception ex)
        {
            report(ex);
        }
    }, state);

    public override void Send(SendOrPostCallback d, object? state) => inner.Send(d, state);

    /// <summary>
    /// The copy wraps a copy of the inner context, so copies keep reporting.
    /// </summary>
    public override SynchronizationContext CreateCopy() => new ReportingSynchronizationContext(inner.CreateCopy(), report);
}
