using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brilalin.LordaZo.Shared.Controls;

/// <summary>
/// Button com tratamento de toque para Mini-PCs de PDV.
///
/// <para>
/// <b>Solução:</b> Intercepta <see cref="OnPreviewMouseLeftButtonDown"/> e
/// <see cref="OnPreviewTouchDown"/> para registrar a posição inicial, e
/// <see cref="OnPreviewMouseLeftButtonUp"/> e <see cref="OnPreviewTouchUp"/> para
/// garantir que Click é disparado. Cliques repetidos em menos de 300 ms são ignorados.
/// </para>
///
/// <para>
/// <b>Comportamento:</b> Tap curto (&lt; 10px) = Click normal.
/// Scroll ou drag = pass-through para parent ScrollViewer.
/// </para>
/// </summary>
public class TouchFriendlyButton : Button
{
    private const double TapThreshold = 10.0; // pixels

    private Point _pressPosition;
    private bool _isPressed;

    private const int ClickDebounceMs = 300;
    private DateTime _lastClickTime = DateTime.MinValue;

    /// <summary>
    /// Focus is disabled so tapping does not move the ScrollViewer.
    /// </summary>
    public TouchFriendlyButton()
    {
        // Correção: impedir que o botão peça foco — em telas de lista rolável o
        // WPF recentraliza o ScrollViewer no item focado, desfazendo a rolagem do
        // usuário.
        this.Focusable = false;
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _pressPosition = e.GetPosition(this);
        _isPressed = true;
        // Leaving the event unhandled lets ButtonBase keep its normal press behaviour alongside
        // this tracking.
        e.Handled = false; // Pass through to ButtonBase
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // A release without a recorded press, or after the pointer left the button, never produces
        // a click.
        if (!_isPressed) return;
        _isPressed = false;

        var releasePosition = e.GetPosition(this);
        var dx = releasePosition.X - _pressPosition.X;
        var dy = releasePosition.Y - _pressPosition.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);

        // Movement under 10 px counts as a tap; anything farther is treated as a drag and left for
        // the scrolling parent.
        if (distance < TapThreshold)
        {
            // Tap curto — chamar Click explicitamente (com debounce)
            var now = DateTime.Now;
            // A second tap within 300 ms of the last accepted click is swallowed. The timestamp is
            // shared by mouse and touch, so a touch and its promoted mouse event within that
            // window give only one click.
            if ((now - _lastClickTime).TotalMilliseconds > ClickDebounceMs)
            {
                _lastClickTime = now;
                OnClick();
            }
            e.Handled = true;
            // Marking the release handled stops ButtonBase from its own up handling, so the
            // capture it took on press is released here.
            ReleaseMouseCapture();
        }
        else
        {
            // Drag/scroll — pass through para ScrollViewer
            e.Handled = false;
        }
    }

    /// <summary>
    /// Handler para WPF TouchDown: registra a posição do toque para detecção de gesto.
    /// </summary>
    protected override void OnPreviewTouchDown(TouchEventArgs e)
    {
        _pressPosition = e.GetTouchPoint(this).Position;
        _isPressed = true;
        e.Handled = false; // Pass through to ButtonBase
    }

    /// <summary>
    /// Handler para WPF TouchUp: dispara Click se gesto foi um toque curto (tap).
    /// </summary>
    protected override void OnPreviewTouchUp(TouchEventArgs e)
    {
        if (!_isPressed) return;
        _isPressed = false;

        var releasePoint = e.GetTouchPoint(this);
        var dx = releasePoint.Position.X - _pressPosition.X;
        var dy = releasePoint.Position.Y - _pressPosition.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);

        if (distance < TapThreshold)
        {
            // Tap curto — chamar Click explicitamente (com debounce)
            var now = DateTime.Now;
            if ((now - _lastClickTime).TotalMilliseconds > ClickDebounceMs)
            {
                _lastClickTime = now;
                OnClick();
            }
            e.Handled = true;
            // Touch capture is per device, so it is released only when a device is present.
            if (e.TouchDevice is not null)
                ReleaseTouchCapture(e.TouchDevice);
        }
        else
        {
            // Drag/scroll — pass through para ScrollViewer
            e.Handled = false;
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving the button cancels the pending press so a later release elsewhere is not read as
        // a tap.
        _isPressed = false;
    }

    protected override void OnTouchLeave(TouchEventArgs e)
    {
        base.OnTouchLeave(e);
        _isPressed = false;
    }
}
