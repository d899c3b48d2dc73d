/*
 * Turns pointer events raised on one Avalonia control into Rx streams of InputArgs. The streams
 * are split by mouse button and by press, release or move, and each position is measured relative
 * to a second control. The constructor builds seven observables through three static helpers, and
 * each helper maps the event to X, Y and the key modifiers. The properties have public setters, so
 * a caller can replace any stream after construction.
 */
using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using SchemeManager.Models.Args;

namespace SchemeManager.Services{
  public class InputService{
    public IObservable<InputArgs> LeftDown{get; set;}
    public IObservable<InputArgs> LeftUp{get; set;}
    public IObservable<InputArgs> RightDown{get; set;}
    public IObservable<InputArgs> RightUp{get; set;}
    public IObservable<InputArgs> MiddleDown{get; set;}
    public IObservable<InputArgs> MiddleUp{get; set;}
    public IObservable<InputArgs> Move {get; set;}

    /// <summary>
    /// Building the streams attaches nothing yet. FromEventPattern adds the handler only when a
    /// stream is subscribed and removes it when that subscription is disposed, so two subscribers
    /// to LeftDown attach two handlers.
    /// </summary>
    public InputService(Control control, Control relative){
      LeftDown = GetPointerPressedObservable(control, relative, MouseButton.Left);
      RightDown = GetPointerPressedObservable(control, relative, MouseButton.Right);
      MiddleDown = GetPointerPressedObservable(control, relative, MouseButton.Middle);
      LeftUp = GetPointerReleasedObservable(control, relative, MouseButton.Left);
      RightUp = GetPointerReleasedObservable(control, relative, MouseButton.Right);
      MiddleUp = GetPointerReleasedObservable(control, relative, MouseButton.Middle);
      Move = GetPointerMovedObservable(control, relative);
    }

    /// <summary>
    /// A press passes only when the button whose state changed in this update matches, so pressing
    /// Right while Left is held counts for Right alone.
    /// </summary>
    private static IObservable<InputArgs> GetPointerPressedObservable(Control control, Control relative, MouseButton button){
      return Observable.FromEventPattern<EventHandler<Avalonia.Input.PointerPressedEventArgs>, PointerPressedEventArgs>(
        handler=>control.PointerPressed +=handler,
        handler=>control.PointerPressed -=handler
      ).Where( e=>e.EventArgs.GetCurrentPoint(relative).Properties.PointerUpdateKind.GetMouseButton() == button)
      .Select(e=>new InputArgs(e.EventArgs.GetPosition(relative).X,
                              e.EventArgs.GetPosition(relative).Y,
                              e.EventArgs.KeyModifiers));
    }
    /// <summary>
    /// Releases are matched by InitialPressMouseButton, the button that started the press, not by
    /// what changed in the current update.
    /// </summary>
    private static IObservable<InputArgs> GetPointerReleasedObservable(Control control, Control relative, MouseButton button){
      return Observable.FromEventPattern<EventHandler<Avalonia.Input.PointerReleasedEventArgs>, PointerReleasedEventArgs>(
        handler=>control.PointerReleased +=handler,
        handler=>control.PointerReleased -=handler
      ).Where( e=>e.EventArgs.InitialPressMouseButton == button)
      .Select(e=>new InputArgs(e.EventArgs.GetPosition(relative).X,
                              e.EventArgs.GetPosition(relative).Y,
                              e.EventArgs.KeyModifiers));
    }
    /// <summary>
    /// Move has no button filter and reports every pointer movement over the control, with or
    /// without a button held.
    /// </summary>
    private static IObservable<InputArgs> GetPointerMovedObservable(Control control, Control relative){
      return Observable.FromEventPattern<EventHandler<Avalonia.Input.PointerEventArgs>, PointerEventArgs>(
        handler=>control.PointerMoved +=handler,
        handler=>control.PointerMoved -=handler
      ).Select(e=>new InputArgs(e.EventArgs.GetPosition(relative).X,
                               e.EventArgs.GetPosition(relative).Y,
                              e.EventArgs.KeyModifiers));
    }
  }
}
