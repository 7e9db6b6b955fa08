using System.Text;

namespace Brilalin.LordaZo.Core.Models.Printing;

/// <summary>
/// Conjuntos de caracteres ESC/POS disponíveis na impressora térmica.
/// As duas variantes "Selected" emitem explicitamente o comando de
/// troca de página de código antes de enviar os bytes.
/// </summary>
public enum PrinterCharset
{
    /// <summary>Code Page 860 (Português/Brasil). Padrão.</summary>
    Cp860 = 1,

    /// <summary>CP860 selecionado explicitamente por comando ESC t.</summary>
    Cp860Selected = 2,

    /// <summary>Code Page 850 (Latin-1) selecionado explicitamente. Fallback para impressoras que não suportam 860.</summary>
    Cp850Selected = 3,

    /// <summary>ASCII puro (sem acentos). Último recurso para impressoras muito antigas.</summary>
    Ascii = 4
}
