using Brilalin.LordaZo.Core.Data.Entities;

namespace Brilalin.LordaZo.Features.History;

/// <summary>
/// A aviso sobre o estado fiscal de uma venda prestes a ser anulada, calculado a partir do estado
/// fiscal agregado (vide <see cref="FiscalSaleStatus"/>) e dos metadados da NFC-e da venda.
///
/// &lt;p&gt;Mantido como valor puro (sem dependência de WPF) para que o motor de decisão de UI possa ser
/// testado sem subir janela; a montagem do texto é de responsabilidade do chamador.&lt;/p&gt;
///
/// <param name="IsDanger">Verdadeiro quando a nota não pode mais ser cancelada pelo sistema — o operador
/// precisa saber que, se cancelar a venda, a nota continua válida perante a SEFAZ e deverá ser estornada
/// pelo WebAdmin.</param>
/// <param name="Title">Mensagem curta do aviso.</param>
/// <param name="Detail">Mensagem complementar, esclarecendo a consequência do cancelamento.</param>
/// </summary>
public sealed record SaleCancellationNotice(bool IsDanger, string Title, string Detail)
{
	/// <summary>
	/// Janela de cancelamento da NFC-e pela SEFAZ, em minutos. Depois dela, o cancelamento exige
	/// emitir uma NF-e de estorno — operação exclusiva da WebAdmin.
	///
	/// &lt;p&gt;Usado para decidir, a partir apenas do horário da autorização e do relógio, se a nota
	/// ainda pode ser cancelada pelo sistema.&lt;/p&gt;
	/// </summary>
	public static readonly TimeSpan CancellationWindow = TimeSpan.FromMinutes( 30 );

	/// <summary>
	/// Monta o aviso do estado fiscal da venda à luz das regras da SEFAZ.
	///
	/// <param name="status">Estado fiscal agregado da venda.</param>
	/// <param name="document">Documento fiscal da venda, quando existir (para ler o número e o horário da autorização).</param>
	/// <param name="utcNow">Horário atual em UTC (relógio injetado, para reprodutibilidade nos testes).</param>
	/// <returns>Aviso a exibir, ou <see langword="null"/> quando o estado não dispara aviso.</returns>
	/// </summary>
	public static SaleCancellationNotice? For( FiscalSaleStatus status, LocalFiscalDocument? document, DateTime utcNow )
	{
		// Only InProgress and Authorized produce a notice; every other status returns
		// null, so a new status stays silent until it gets its own case.
		switch ( status )
		{
			// O cancelamento leva um aviso simples: se a emissão acabar autorizada depois, o cancelamento
			// pós-autorização é tratado pela regra de janela abaixo.
			case FiscalSaleStatus.InProgress:
				return new SaleCancellationNotice( IsDanger: false,
					Title: "A NFC-e desta venda ainda está sendo emitida",
					Detail: "Ao cancelar a venda, a nota não é emitida ou, se já tiver sido autorizada, é cancelada na SEFAZ." );

			case FiscalSaleStatus.Authorized:
				// Não havendo horário de autorização confiável, não dá para aplicar a janela — segue sem aviso.
				if ( document?.AuthorizedAt is not DateTime authorizedAt )
				{
					return null;
				}

				// A document without a number still gets a readable label, so the message never
				// shows an empty number.
				var number = document.Number is int n ? $"NFC-e nº {n}" : "NFC-e";
				// The deadline is always compared in UTC. Example: authorized at 14:10 UTC gives a
				// deadline of 14:40 UTC, and the message converts it to local time for display.
				var deadline = AsUtc( authorizedAt ) + CancellationWindow;

				// This is a strict comparison, so at exactly the deadline the notice is already
				// the danger one.
				if ( utcNow < deadline )
				{
					return new SaleCancellationNotice( IsDanger: false,
						Title: "A nota fiscal também será cancelada",
						Detail: $"Esta venda tem a {number} autorizada. Ao cancelar a venda, o sistema cancela a nota na SEFAZ assim que o cancelamento sincronizar. A SEFAZ aceita o cancelamento até {deadline.ToLocalTime():HH:mm}." );
				}

				// Past the window the invoice stays valid after the sale is cancelled, so this is
				// the only path that sets IsDanger.
				return new SaleCancellationNotice( IsDanger: true,
					Title: "A nota fiscal não pode mais ser cancelada pelo sistema",
					Detail: $"A {number} foi autorizada há mais de {(int) CancellationWindow.TotalMinutes} minutos e a SEFAZ não aceita mais o cancelamento pelo sistema. Se cancelar a venda, a nota continua valendo: depois do cancelamento, emita a NF-e de estorno na página da venda, no WebAdmin." );

			default:
				return null;
		}
	}

	/// <summary>
	/// Normaliza o horário recebido para UTC antes da soma com <see cref="TimeSpan"/>, para que valores
	/// em <see cref="DateTimeKind.Unspecified"/> (caso típico de SQLite sem converter timestamp) e em
	/// <see cref="DateTimeKind.Local"/> resultem na janela sem distorção de fuso.
	/// </summary>
	private static DateTime AsUtc( DateTime value )
	{
		// An Unspecified kind is relabelled as UTC without any shift, which assumes stored
		// timestamps were written in UTC. A Local value is converted.
		return value.Kind switch
		{
			DateTimeKind.Utc => value,
			DateTimeKind.Local => value.ToUniversalTime(),
			_ => DateTime.SpecifyKind( value, DateTimeKind.Utc ),
		};
	}
}
