using System.Collections.Concurrent;

namespace RalroRia.Core;

/// <summary>
/// Runs the inner sink's calls in order on one background thread, so a slow system call never
/// holds up a connection. A failed ordinary input is dropped; ReleaseAll waits for everything
/// queued before it and rethrows the inner failure.
/// </summary>
public sealed class QueuedInputSink : IInputSink, IDisposable
{
    private readonly IInputSink inner;
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread worker;

    public QueuedInputSink(IInputSink inner)
    {
        this.inner = inner;
        worker = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true, Name = "RalroRia input" };
        worker.Start();
    }

    private void Enqueue(Action<IInputSink> input)
    {
        try { queue.Add(() => { try { input(inner); } catch (Exception) { } }); }
        catch (InvalidOperationException) { }
    }

    public void Move(int dx, int dy) => Enqueue(sink => sink.Move(dx, dy));
    public void Button(string button, bool down) => Enqueue(sink => sink.Button(button, down));
    public void Scroll(int clicks) => Enqueue(sink => sink.Scroll(clicks));
    public void Text(string text) => Enqueue(sink => sink.Text(text));
    public void Key(string key) => Enqueue(sink => sink.Key(key));

    public void ReleaseAll()
    {
        var released = new TaskCompletionSource<bool>();
        queue.Add(() =>
        {
            try { inner.ReleaseAll(); released.SetResult(true); }
            catch (Exception error) { released.SetException(error); }
        });
        released.Task.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        queue.CompleteAdding();
        worker.Join();
        queue.Dispose();
    }
}
