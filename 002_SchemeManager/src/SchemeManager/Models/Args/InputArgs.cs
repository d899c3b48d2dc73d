/*
 * Immutable pointer input snapshot: an X and Y position plus the keyboard modifiers held at that
 * moment.
 */
using Avalonia.Input;
using System.Reactive.Linq;

namespace SchemeManager.Models.Args
{
    public struct InputArgs
    {
        public double X { get; }
        public double Y { get; }

        public KeyModifiers Modifiers { get; }

        public InputArgs(double x, double y, KeyModifiers modifiers)
        {
            X = x;
            Y = y;
            Modifiers = modifiers;
        }
    }
}
