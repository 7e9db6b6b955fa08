/*
 * Sales history screen that only announces back navigation; whoever subscribes decides where to
 * go.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brilalin.LordaZo.Features.History;

public partial class SalesHistoryView : UserControl
{
	public SalesHistoryView()
	{
		InitializeComponent( );
	}

	public event EventHandler? NavigateBack;

	private void BackButton_Click( object sender, RoutedEventArgs e )
	{
		// With no subscriber, the click does nothing.
		NavigateBack?.Invoke( this, EventArgs.Empty );
	}
}
