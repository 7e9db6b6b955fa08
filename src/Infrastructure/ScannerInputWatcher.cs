using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brilalin.LordaZo.Core.Models.Preferences;

namespace Brilalin.LordaZo.Infrastructure;

/// <summary>
/// Tells barcode-scanner bursts apart from human typing in a window, using the time between
/// keystrokes, and raises BarcodeScanned when Enter ends a fast burst.
/// </summary>
public class ScannerInputWatcher
{
    private readonly Func<ScannerPreferences> _preferencesProvider;
    private readonly Func<bool> _isCaptureAllowed;
    private readonly StringBuilder _buffer = new();
    private int? _lastKeystrokeTimestamp;
    // Event.Timestamp do último KeyDown cujo TextInput ainda não chegou. O par
    // KeyDown+TextInput de uma MESMA tecla pode ter timestamps diferentes (o KeyDown
    // nasce com a Windows message original; o TextInput é re-carimbado quando o
    // TranslateMessage do .NET compõe o caractere — medido ~23 ms em tecla lenta).
    // Sem corrigir isso, os delays do leitor-teclado engolem o primeiro char, ou pior:
    // o KeyDown da tecla DEPOIS de um espaço "emprestaria" o timestamp desatualizado e
    // fabricaria um gap gigante legítimo — dropando o primeiro dígito do código.
    private int? _pendingKeyDownTimestamp;
    private Window? _window;

    public event EventHandler<string>? BarcodeScanned;

    public ScannerInputWatcher(Func<ScannerPreferences> preferencesProvider, Func<bool> isCaptureAllowed)
    {
        _preferencesProvider = preferencesProvider;
        _isCaptureAllowed = isCaptureAllowed;
    }

    /// <summary>
    /// Only one window at a time; a second Attach is ignored until Detach.
    /// </summary>
    public void Attach(Window window)
    {
        if (_window != null)
        {
            return;
        }
        _window = window;
        window.PreviewTextInput += OnPreviewTextInput;
        window.PreviewKeyDown += OnPreviewKeyDown;
    }

    public void Detach()
    {
        if (_window == null)
        {
            return;
        }
        _window.PreviewTextInput -= OnPreviewTextInput;
        _window.PreviewKeyDown -= OnPreviewKeyDown;
        _window = null;
    }

    // Preview* porque os dois chegam quando o foco ainda está no controle de origem
    // (o texto/tecla ainda não foi para o botão mais próximo).
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!IsEnabled())
        {
            return;
        }

        var text = e.Text;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Carimba pelo timestamp do KeyDown correspondente (ver _pendingKeyDownTimestamp).
        var timestamp = _pendingKeyDownTimestamp ?? e.Timestamp;
        _pendingKeyDownTimestamp = null;

        // Leitores emitem o código TODO em velocidade de máquina: gap longo = digitação
        // humana começando do zero. Tratado "antes do append", para NÃO dropar o primeiro
        // dígito do código (cenário "digito e escaneio na sequência").
        if (_buffer.Length > 0 && ElapsedMs(_lastKeystrokeTimestamp, timestamp) > Preferences.InterKeyTimeoutMs)
        {
            _buffer.Clear();
        }

        foreach (var ch in text)
        {
            // Separadores não imprimíveis (Tab/CR/LF) e o espaço de leitores RFID
            // ("schema de identificação" da Toledo/Arius) resetam o buffer: um código
            // de barras nunca os contém no meio.
            if (char.IsControl(ch) || ch == ' ')
            {
                _buffer.Clear();
            }
            else
            {
                _buffer.Append(ch);
            }
        }

        // Updated even when every character was a separator, so the next gap is measured from this
        // keystroke.
        _lastKeystrokeTimestamp = timestamp;
    }

    // KeyDown pega o KP_ENTER do numpad, que às vezes só aparece aqui (sem TextInput).
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Qualquer tecla que não seja Enter guarda o timestamp para o TextInput seguinte.
        if (e.Key != Key.Enter && e.Key != Key.Return)
        {
            _pendingKeyDownTimestamp = e.Timestamp;
            return;
        }

        _pendingKeyDownTimestamp = null;

        // When capture is off, whatever was buffered is thrown away so it can't join a later scan.
        if (!IsEnabled())
        {
            _buffer.Clear();
            return;
        }

        var code = _buffer.ToString().Trim();
        // Gap from the last character to this Enter, read before the buffer is cleared.
        var lastGap = ElapsedMs(_lastKeystrokeTimestamp, e.Timestamp);
        // The buffer is cleared on every Enter, so a rejected code never leaks into the next one.
        _buffer.Clear();

        // Short codes are dropped and the Enter goes on to the focused control untouched.
        if (code.Length < Preferences.MinCodeLength)
        {
            return;
        }

        // Um código bipado entra no gap da última tecla; se a última tecla foi antes (mão
        // segurando o leitor sobre o teclado) o Enter não casa com um código real. Margem
        // de 4x acomoda leitura em modo-PC (payload hex ~4 chars/KB => centenas de ms entre chars).
        if (lastGap > Preferences.InterKeyTimeoutMs * 4)
        {
            return;
        }

        // Sem este strip, uma etiqueta de gôndola céu "D11{13-digitos}" enfiada num campo
        // de texto escreveria o código no CONTEÚDO do campo, apesar do Handled.
        StripScannedTextFromFocusedInput(code);

        // Handled is set only for an accepted scan, so an ordinary Enter still reaches the default
        // button or control.
        e.Handled = true;
        BarcodeScanned?.Invoke(this, code);
    }

    /// <summary>
    /// Removes the code only when the focused TextBox ends with exactly that text, so anything the
    /// operator typed earlier stays.
    /// </summary>
    private static void StripScannedTextFromFocusedInput(string code)
    {
        if (Keyboard.FocusedElement is not TextBox textBox)
        {
            return;
        }
        if (!textBox.Text.EndsWith(code, StringComparison.Ordinal))
        {
            return;
        }
        textBox.Text = textBox.Text[..^code.Length];
        textBox.CaretIndex = textBox.Text.Length;
    }

    /// <summary>
    /// A null previous time yields long.MaxValue, which always counts as a gap that is too long.
    /// </summary>
    internal static long ElapsedMs(int? previous, int current)
    {
        if (previous is null)
        {
            return long.MaxValue;
        }

        // Aritmética com wrap-around de uint32: o timestamp de entrada dá a volta.
        return (uint)(current - previous.Value);
    }

    /// <summary>
    /// A provider that returns null falls back to default preferences.
    /// </summary>
    private ScannerPreferences Preferences => _preferencesProvider() ?? new ScannerPreferences();

    private bool IsEnabled() => Preferences.Enabled && _isCaptureAllowed();
}
