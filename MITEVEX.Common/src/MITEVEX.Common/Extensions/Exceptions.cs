using Serilog;
using Serilog.Events;

namespace MITEVEX.Common.Extensions;

public static class ExceptionLogging
{
    private const string _basicExceptionMessageTemplate = "The application has encountered an exception";
    private const string _unhandledExceptionMessageTemplate = "The application encountered an unhandled exception on a background thread.";
    
    /// <summary>
    ///     Writes the provided exception to all Serilog sinks, with a stack trace.<br />
    ///     <b>ONLY EVER THROW THE INNER-MOST EXCEPTION!</b> Writing multiple copies of the same stack trace is not helpful.
    /// </summary>
    /// <param name="exception">An exception to log verbosely.</param>
    /// <param name="level">The log level at which to write the exception.</param>
    /// <param name="messageTemplate">The message template to provide alongside the exception. The exception will be formatted and passed as an additional property.</param>
    /// <param name="propertyValues">Additional property values to include in the log event.</param>
    public static void LogExceptionSerilog(
        this Exception exception,
        LogEventLevel level = LogEventLevel.Error,
        string messageTemplate = _basicExceptionMessageTemplate,
        params object[] propertyValues)
    {
        Log.Write(level, exception, messageTemplate, propertyValues);
    }

    /// <summary>
    ///     Writes the provided exception to the standard error stream, with a stack trace.<br />
    ///     <b>ONLY EVER THROW THE INNER-MOST EXCEPTION!</b> Writing multiple copies of the same stack trace is not helpful.
    /// </summary>
    /// <param name="exception">An exception to log verbosely.</param>
    /// <param name="messageTemplate">The message template to provide alongside the exception. The exception will be not be formatted.</param>
    /// <param name="propertyValues">Additional property values to include in the log event. These values will be formatted and prepended onto the message.</param>
    public static void LogExceptionConsole(
        this Exception exception,
        string messageTemplate = _basicExceptionMessageTemplate,
        params object[] propertyValues)
    {
        Console.Error.WriteLine(messageTemplate);

        if (propertyValues.Length > 0)
            Console.Error.WriteLine($"[{string.Join(", ", propertyValues)}]");

        var innerException = exception;

        do
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine(innerException.Message);
            Console.Error.WriteLine(innerException.StackTrace);
            innerException = innerException.InnerException;
        } while (innerException != null);
    }

    /// <summary>
    ///     Writes the provided exception to the standard error stream and all Serilog sinks, with a stack trace.<br />
    ///     <b>ONLY EVER THROW THE INNER-MOST EXCEPTION!</b> Writing multiple copies of the same stack trace is not helpful.
    /// </summary>
    /// <param name="exception">An exception to log verbosely.</param>
    /// <param name="level">The log level at which to write the exception.</param>
    /// <param name="messageTemplate">The message template to provide alongside the exception. The exception will be formatted and passed as an additional property.</param>
    /// <param name="propertyValues">Additional property values to include in the log event.</param>
    public static void LogExceptionAbsolute(this Exception exception,
        LogEventLevel level = LogEventLevel.Error,
        string messageTemplate = _basicExceptionMessageTemplate,
        params object[] propertyValues)
    {
        LogExceptionSerilog(exception, level, messageTemplate, propertyValues);
        LogExceptionConsole(exception, messageTemplate, propertyValues);
    }

    public static bool Is<TException>(this Exception exception) where TException : Exception
    {
        if (exception is TException) return true;

        while (exception.InnerException != null) exception = exception.InnerException;

        return exception is TException;
    }


    public static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        var ex = (Exception)args.ExceptionObject;

        if (ex.Is<OperationCanceledException>()) return;

        try
        {
            var level = args.IsTerminating
                ? LogEventLevel.Fatal
                : LogEventLevel.Error;

            LogExceptionAbsolute(ex, level, _unhandledExceptionMessageTemplate);
        }
        finally
        {
            if (args.IsTerminating)
                Log.CloseAndFlush();
        }
    }

    public static void HandleUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        var agEx = args.Exception;

        LogExceptionSerilog(agEx, LogEventLevel.Error, _unhandledExceptionMessageTemplate);

        foreach (var ex in agEx.InnerExceptions)
            LogExceptionConsole(ex, _unhandledExceptionMessageTemplate);

        args.SetObserved();
    }
}
