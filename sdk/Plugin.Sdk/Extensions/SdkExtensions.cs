using System;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Extensions;

public static class LoggerExtensions
{
    /// <summary>Marks the events of this logger as not to be sent to Sentry.</summary>
    public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
}

public static class TimeExtensions
{
    public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);
    public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);
    public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);
    public static TimeSpan Days(this int value) => TimeSpan.FromDays(value);
}

public static class ObservableExtensions
{
    public static IObservable<T> WhereNotNull<T>(this IObservable<T> source) where T : class => source.Where(x => x != null);
}

public static class StringExtensions
{
    /// <summary>The number the string holds, 0 when it holds none.</summary>
    public static int ToInt(this string value) => int.TryParse(value?.Trim(), out var result) ? result : 0;
}

public static class OperationServiceExtensions
{
    /// <summary>
    /// Registers an external operation whose data and answer are JSON; the handler gets the content, the calling
    /// plug-in's name, the time-out and the call id. A string content is handed as it came.
    /// </summary>
    public static IDisposable RegisterExternalOperation<TIn, TOut>(this IOperationService operationService, string serviceName,
        string operationName, Func<(TIn, string, int, Guid), TOut> handler, ILogger logger)
    {
        return operationService.RegisterExternalOperation(serviceName, operationName, call =>
        {
            logger.Information("External operation {Service}/{Operation} called by {Caller}", serviceName, operationName, call.CallerName);
            var content = typeof(TIn) == typeof(string) ? (TIn)(object)call.Data : JsonConvert.DeserializeObject<TIn>(call.Data);
            return JsonConvert.SerializeObject(handler((content, call.CallerName, call.TimeoutSeconds, call.OperationId)));
        });
    }
}
