namespace CSharpMedic.Models;

/// <summary>
/// Состояние окна чата
/// </summary>
public class ChatWindowState
{
    /// <summary>
    /// Ширина окна
    /// </summary>
    public double Width { get; set; } = 550;
    /// <summary>
    /// Высота окна
    /// </summary>
    public double Height { get; set; } = 650;
    /// <summary>
    /// Левая координата окна
    /// </summary>
    public double Left { get; set; } = 200;
    /// <summary>
    /// Верхняя координата окна
    /// </summary>
    public double Top { get; set; } = 150;
}
