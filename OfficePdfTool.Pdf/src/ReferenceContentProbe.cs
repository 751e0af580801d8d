/*
 * Walks one page's content stream operator by operator, tracking a q/Q graphics-state stack, the
 * transform matrix, line width, font and text matrix. Rectangles from "re" are queued and recorded
 * only when a painting or path-ending operator closes the path, with that operator's name, whether
 * a clip was set, and the line width then in force. Text-showing operators add the active font to
 * a sorted set and tally the rotation angle of the combined transform. Unbalanced q or Q throws
 * InvalidDataException, and angles come back in ascending order.
 */
using OfficePdfTool.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace OfficePdfTool.Pdf;

internal static class ReferenceContentProbe
{
    /// <summary>
    /// Pushed by q and restored by Q; the text matrix lives outside it and is not saved or
    /// restored.
    /// </summary>
    private readonly record struct GraphicsState(Affine Matrix, double LineWidth, string? Font);

    public static ReferenceContentObservations Read(PdfPage page)
    {
        var observations = new List<ReferenceRectangleObservation>();
        var directions = new Dictionary<double, int>();
        var fonts = new SortedSet<string>(StringComparer.Ordinal);
        var current = new GraphicsState(Affine.Identity, 1, null);
        var stack = new Stack<GraphicsState>();
        var text = Affine.Identity;
        // Rectangles wait here until the operator ending their path decides whether they are
        // recorded, each tagged with its 1-based position in the content sequence.
        var pending = new List<(int Operator, PdfBox Box)>();
        var clip = false;
        var operatorIndex = 0;
        foreach (var item in ContentReader.ReadContent(page))
        {
            operatorIndex++;
            if (item is not COperator op) continue;
            var values = op.Operands;
            switch (op.Name)
            {
                case "q":
                    stack.Push(current);
                    break;
                case "Q":
                    if (!stack.TryPop(out current)) throw new InvalidDataException("Unbalanced Q in page content.");
                    break;
                case "cm":
                    // Compose applies the new cm matrix to points before the existing one,
                    // matching how PDF concatenates cm onto the current matrix.
                    current = current with { Matrix = current.Matrix.Compose(Matrix(values)) };
                    break;
                case "w":
                    current = current with { LineWidth = Number(values[0]) };
                    break;
                case "BT":
                    text = Affine.Identity;
                    break;
                case "Tm":
                    text = Matrix(values);
                    break;
                case "Tf":
                    current = current with { Font = values[0] is CName name ? name.Name : null };
                    break;
                case "Tj" or "TJ" or "\"" or "'":
                {
                    if (current.Font is not null) fonts.Add(current.Font);
                    var transform = current.Matrix.Compose(text);
                    // A zero first column carries no direction, so such text is left out of the
                    // angle count.
                    if (transform.A != 0 || transform.B != 0)
                    {
                        // Maps the angle into [0, 360) to three decimals; a tiny negative angle
                        // such as -0.000006 becomes 359.999994, rounds to 360.000 and the final
                        // modulo folds it back to 0.
                        var angle = Math.Round(((Math.Atan2(transform.B, transform.A) * 180.0 / Math.PI) + 360.0) % 360.0, 3) % 360.0;
                        directions[angle] = directions.GetValueOrDefault(angle) + 1;
                    }
                    break;
                }
                case "re":
                    var box = current.Matrix.Rectangle(Number(values[0]), Number(values[1]), Number(values[2]), Number(values[3]));
                    pending.Add((operatorIndex, box));
                    break;
                case "W" or "W*":
                    clip = true;
                    break;
                // A bare "n" ends the path without painting, so its rectangles are recorded only
                // when W or W* made it a clip.
                case "S" or "s" or "f" or "f*" or "b" or "b*" or "B" or "B*" or "F" or "n":
                    if (clip || op.Name != "n")
                        foreach (var rectangle in pending)
                            observations.Add(new(rectangle.Operator, rectangle.Box, op.Name, clip, current.LineWidth));
                    pending.Clear();
                    clip = false;
                    break;
            }
        }
        if (stack.Count != 0) throw new InvalidDataException("Unbalanced q in page content.");
        return new(observations, directions.OrderBy(pair => pair.Key).Select(pair => new ReferenceTextDirection(pair.Key, pair.Value)).ToArray(), fonts.ToArray());
    }

    /// <summary>
    /// Accepts integers and finite reals only; any other operand, including NaN or infinity,
    /// throws.
    /// </summary>
    private static double Number(CObject item) => item is CInteger integer ? integer.Value : item is CReal real && double.IsFinite(real.Value) ? real.Value : throw new InvalidDataException("Expected a finite numeric content operand.");

    private static Affine Matrix(CSequence values) => new(Number(values[0]), Number(values[1]), Number(values[2]), Number(values[3]), Number(values[4]), Number(values[5]));

    private readonly record struct Affine(double A, double B, double C, double D, double E, double F)
    {
        public static Affine Identity { get; } = new(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// Result maps a point through next first, then this; for example translate E=10 composed
        /// with scale A=2 sends x=1 to 12.
        /// </summary>
        public Affine Compose(Affine next) => new(
            A * next.A + C * next.B,
            B * next.A + D * next.B,
            A * next.C + C * next.D,
            B * next.C + D * next.D,
            A * next.E + C * next.F + E,
            B * next.E + D * next.F + F);

        /// <summary>
        /// All four corners are transformed and bounded, so a rotated or negative-size rectangle
        /// still yields an axis-aligned box with min below max.
        /// </summary>
        public PdfBox Rectangle(double x, double y, double width, double height)
        {
            var points = new[] { Point(x, y), Point(x + width, y), Point(x, y + height), Point(x + width, y + height) };
            return new(points.Min(point => point.X), points.Min(point => point.Y), points.Max(point => point.X), points.Max(point => point.Y));
        }

        private (double X, double Y) Point(double x, double y) => (A * x + C * y + E, B * x + D * y + F);
    }
}
