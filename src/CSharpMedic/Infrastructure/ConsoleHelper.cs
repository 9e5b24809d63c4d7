namespace CSharpMedic.Infrastructure;

/// <summary>
/// Пишет строку в консоль своим цветом и передаёт её в <see cref="UILog"/>, чтобы она
/// попала и в журнал главного окна.
/// </summary>
public static class ConsoleHelper
{
    public static void WriteLine(string message, ConsoleColor color)
    {
        WriteToConsole(message, color);
        UILog.Info(message);
    }

    public static void WriteSuccess(string message) => WriteLine(message, ConsoleColor.Green);

    public static void WriteWarning(string message)
    {
        WriteToConsole(message, ConsoleColor.Yellow);
        UILog.Warning(message);
    }

    public static void WriteError(string message)
    {
        WriteToConsole(message, ConsoleColor.Red);
        UILog.Warning(message);
    }

    private static void WriteToConsole(string message, ConsoleColor color)
    {
        try
        {
            // Setting the colour can throw when no console is attached, as in the WPF app.
            Console.ForegroundColor = color;
            Console.WriteLine(message);
            Console.ResetColor();
        }
        catch
        {
            // ignore console errors
        }
    }
}
