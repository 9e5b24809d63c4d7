namespace CSharpMedic.Models;

/// <summary>
/// Конфигурация окон приложения
/// </summary>
public class WindowsConfig
{
    /// <summary>
    /// Состояние главного окна
    /// </summary>
    public MainWindowState MainWindow { get; set; } = new();
    
    /// <summary>
    /// Состояние окна чата
    /// </summary>
    public ChatWindowState ChatWindow { get; set; } = new();
}
