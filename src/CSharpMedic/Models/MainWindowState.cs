namespace CSharpMedic.Models;

/// <summary>
/// Состояние главного окна
/// </summary>
public class MainWindowState
{
    /// <summary>
    /// Ширина окна
    /// </summary>
    public double Width { get; set; } = 1200;
    /// <summary>
    /// Высота окна
    /// </summary>
    public double Height { get; set; } = 700;
    /// <summary>
    /// Левая координата окна
    /// </summary>
    public double Left { get; set; } = 100;
    /// <summary>
    /// Верхняя координата окна
    /// </summary>
    public double Top { get; set; } = 100;
}
