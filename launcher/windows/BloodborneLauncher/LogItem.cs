/*
 * Holds one log line's time text, message and brush, which is white unless set.
 */
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace BloodborneLauncher;

public class LogItem
{
    public string Time { get; set; } = "";
    public string Message { get; set; } = "";
    public Brush Color { get; set; } = Brushes.White;
}
