using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brilalin.LordaZo.Shared.Controls;

/// <summary>
/// ScrollViewer com suporte a panning vertical por toque.
///
/// <para>
/// TouchScrollViewer intercepta TouchDown/TouchMove/TouchUp, detecta
/// gesto de scroll (movimento vertical > 25px antes de capturar) e
/// rola o conteúdo de forma proporcional ao movimento do dedo.
/// </para>
/// </summary>
public class TouchScrollViewer : ScrollViewer
{
    private const double ScrollThreshold = 25.0; // pixels antes de capturar

    private Point _touchStartPoint;
    private Point _lastPoint;
    private bool _isScrolling;

    /// <summary>
    /// Registering with handledEventsToo lets scrolling still work when a child, such as a
    /// TouchFriendlyButton, has marked the touch event handled.
    /// </summary>
    public TouchScrollViewer()
    {
        // Use AddHandler to receive routed events even if Handled=true
        AddHandler(TouchDownEvent, new EventHandler<TouchEventArgs>(HandleTouchDown), handledEventsToo: true);
        AddHandler(TouchMoveEvent, new EventHandler<TouchEventArgs>(HandleTouchMove), handledEventsToo: true);
        AddHandler(TouchUpEvent, new EventHandler<TouchEventArgs>(HandleTouchUp), handledEventsToo: true);
    }

    private void HandleTouchDown(object? sender, TouchEventArgs e)
    {
        var touchPoint = e.GetTouchPoint(this);
        if (touchPoint is null) return;

        _touchStartPoint = touchPoint.Position;
        _lastPoint = touchPoint.Position;
        _isScrolling = false;
    }

    private void HandleTouchMove(object? sender, TouchEventArgs e)
    {
        var touchPoint = e.GetTouchPoint(this);
        if (touchPoint is null) return;

        // Distance is measured from the start point until the threshold is crossed; afterwards
        // scrolling uses the step since the last point, so the first 25 px are not applied as
        // scroll.
        var dy = touchPoint.Position.Y - _touchStartPoint.Y;

        // Threshold: só captura se movimento vertical excede limiar
        if (!_isScrolling && Math.Abs(dy) > ScrollThreshold)
        {
            _isScrolling = true;
            // Capturing keeps move and up events coming here after the finger leaves the child it
            // started on.
            e.TouchDevice.Capture(this);
        }

        if (_isScrolling)
        {
            var dyDelta = touchPoint.Position.Y - _lastPoint.Y;
            _lastPoint = touchPoint.Position;

            // Scroll vertical proporcional — invertido (drag para cima = scroll para baixo)
            var newOffset = Math.Clamp(VerticalOffset - dyDelta, 0, ScrollableHeight);
            ScrollToVerticalOffset(newOffset);
            e.Handled = true;
        }
    }

    private void HandleTouchUp(object? sender, TouchEventArgs e)
    {
        if (_isScrolling)
        {
            // Ending a scroll marks the up as handled so the release does not reach children as a
            // tap.
            e.Handled = true;
        }
        _isScrolling = false;
    }
}
