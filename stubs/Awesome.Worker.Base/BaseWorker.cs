// Stand-in for the Awesome.Worker.Base package (not served): a worker that calls Elapsed every interval after Start.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base;

public abstract class BaseWorker : IDisposable
{
    private readonly string _name;
    private readonly TimeSpan _interval;
    private Timer _timer;
    private int _running;

    protected BaseWorker(string name, TimeSpan interval, ILogger logger)
    {
        _name = name;
        _interval = interval;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    public abstract void Elapsed();

    public void Start()
    {
        _timer ??= new Timer(_ => Tick(), null, _interval, _interval);
        Logger.Information("Worker {Worker} started, interval {Interval}", _name, _interval);
    }

    private void Tick()
    {
        // A run that outlasts the interval is not overlapped by the next one.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            return;
        }

        try
        {
            Elapsed();
        }
        catch (Exception e)
        {
            Logger.Error(e, "Worker {Worker} failed", _name);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    public void Dispose() => _timer?.Dispose();
}
