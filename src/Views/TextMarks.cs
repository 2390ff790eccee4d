/*
 * Highlights ranges of a TextBox's text by drawing rounded rectangles on a separate canvas. The
 * canvas is cleared on every call. Each mark is clamped to the text and walked one character at a
 * time with GetRectFromCharacterIndex. Characters that sit next to each other on the same line
 * merge into one run, and each run becomes a single rectangle, positioned by translating box
 * coordinates into canvas coordinates. Only pinned marks take clicks and report them through the
 * callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Orchestratus.Views;

/// <summary>Диапазон текста для подсветки.</summary>
internal readonly record struct TextMark(int Start, int Length, MarkKind Kind, string Tag = "");

/// <summary>
/// Подсветка фрагментов TextBox'а прямоугольниками на отдельной канве.
/// </summary>
internal static class TextMarks
{
    /// <summary>Рисует на <paramref name="canvas"/> по прямоугольнику на каждую строку каждого фрагмента;
    /// прямоугольники <see cref="MarkKind.Pinned"/> кликабельны и вызывают <paramref name="clicked"/>.</summary>
    public static void Paint(TextBox box, System.Windows.Controls.Canvas canvas, IReadOnlyList<TextMark> marks, Func<MarkKind, Brush> brushOf, Action<TextMark>? clicked = null)
    {
        canvas.Children.Clear();
        if (marks.Count == 0 || box.Text.Length == 0)
        {
            return;
        }
        string text = box.Text;
        foreach (TextMark mark in marks)
        {
            // Clamps the range to the text: with length 10, Start 8 and Length 5 give 8..10, and a
            // negative Length gives an empty range, which is skipped.
            int start = Math.Clamp(mark.Start, 0, text.Length);
            int end = Math.Min(text.Length, start + Math.Max(0, mark.Length));
            if (end <= start)
            {
                continue;
            }
            Brush brush = brushOf(mark.Kind);
            bool pinned = mark.Kind == MarkKind.Pinned;
            // NaN means no run is open.
            double runLeft = double.NaN;
            double runRight = 0;
            double runTop = 0;
            double runHeight = 0;
            for (int i = start; i < end; i++)
            {
                Rect rect = box.GetRectFromCharacterIndex(i);
                if (rect.IsEmpty)
                {
                    FlushRun();            // границы восстановятся на следующей строке
                    continue;
                }
                // Takes the trailing edge to find where the character ends. If that edge is
                // missing, falls on another line, or does not lie to the right, a 2-pixel width is
                // used instead.
                Rect next = box.GetRectFromCharacterIndex(i, true);
                double wrapEnd = next.IsEmpty || Math.Abs(next.Top - rect.Top) >= 0.5 || next.Left <= rect.Left ? rect.Left + 2 : next.Left;
                // Extends the open run only when the top and height match within half a pixel and
                // the character starts no more than 1.5 pixels past the run's right edge.
                // Otherwise the old run is drawn and a new one starts.
                if (!double.IsNaN(runLeft) && Math.Abs(rect.Top - runTop) < 0.5 && rect.Left - runRight < 1.5 && Math.Abs(rect.Height - runHeight) < 0.5)
                {
                    runRight = Math.Max(runRight, wrapEnd);
                }
                else
                {
                    FlushRun();
                    runLeft = rect.Left;
                    runRight = wrapEnd;
                    runTop = rect.Top;
                    runHeight = rect.Height;
                }
            }
            FlushRun();

            // This local function is declared inside the loop, so its click handler captures this
            // iteration's mark.
            void FlushRun()
            {
                // Draws nothing when no run is open or the run has no width.
                if (double.IsNaN(runLeft) || runRight - runLeft <= 0)
                {
                    return;
                }
                Point p = box.TranslatePoint(new Point(runLeft, runTop), canvas);
                var seg = new Rectangle
                {
                    Width = Math.Max(1, runRight - runLeft),
                    Height = Math.Max(1, runHeight > 0 ? runHeight : box.FontSize + 3),
                    RadiusX = 2,
                    RadiusY = 2,
                    Fill = brush,
                    IsHitTestVisible = pinned
                };
                if (pinned)
                {
                    seg.Cursor = System.Windows.Input.Cursors.Hand;
                    seg.ToolTip = "Снять закрепление";
                    seg.MouseLeftButtonDown += (_, args) =>
                    {
                        // Marks the event handled so the click stops bubbling past the rectangle.
                        args.Handled = true;
                        clicked?.Invoke(mark);
                    };
                }
                Canvas.SetLeft(seg, p.X);
                Canvas.SetTop(seg, p.Y);
                canvas.Children.Add(seg);
                // Closes the run so the final flush does not draw it a second time.
                runLeft = double.NaN;
            }
        }
    }
}
