/*
 * Holds the state of the initial-sync progress overlay as toolkit-generated observable properties,
 * so every assignment notifies bound views. Show resets all displayed fields except TotalSteps and
 * makes the overlay visible. Apply then maps each SyncProgress report onto those properties, and
 * Hide only clears visibility. A report in the Failed phase switches the overlay into an error
 * state but leaves it visible.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brilalin.LordaZo.Core.Models.Sync;

namespace Brilalin.LordaZo.Features.POS
{
    /// <summary>
    /// ViewModel do overlay de progresso da sincronização inicial.
    /// Mantém o estado do modal e expõe os dados para o XAML via binding.
    /// </summary>
    public partial class SyncProgressViewModel : ObservableObject
    {
        // -----------------------------------------------------------------
        // Visibilidade do overlay
        // -----------------------------------------------------------------

        [ObservableProperty]
        private bool _isVisible;

        // -----------------------------------------------------------------
        // Dados do progresso atual
        // -----------------------------------------------------------------

        [ObservableProperty]
        private string _stepName = string.Empty;

        [ObservableProperty]
        private string _detailMessage = string.Empty;

        [ObservableProperty]
        private double _percentage; // 0..100

        [ObservableProperty]
        private string _percentageText = "0%";

        [ObservableProperty]
        private int _stepIndex;

        /// <summary>
        /// Stays at 5 until a report with a positive StepIndex overwrites it, and Show does not
        /// reset it.
        /// </summary>
        [ObservableProperty]
        private int _totalSteps = 5;

        [ObservableProperty]
        private string _stepCounterText = string.Empty;

        [ObservableProperty]
        private bool _hasError;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        // -----------------------------------------------------------------
        // Métodos de controle
        // -----------------------------------------------------------------

        /// <summary>
        /// Exibe o overlay com mensagem de inicialização.
        /// </summary>
        public void Show(string initialMessage = "Preparando sincronização inicial...")
        {
            // Clearing the error first means a second Show after a failure starts from a clean
            // state.
            HasError = false;
            ErrorMessage = string.Empty;
            StepName = initialMessage;
            DetailMessage = string.Empty;
            Percentage = 0;
            PercentageText = "0%";
            StepIndex = 0;
            StepCounterText = string.Empty;
            IsVisible = true;
        }

        /// <summary>Oculta o overlay (sincronização concluída com sucesso).</summary>
        public void Hide()
        {
            IsVisible = false;
        }

        /// <summary>
        /// Aplica um SyncProgress ao estado visual do overlay.
        /// </summary>
        public void Apply(SyncProgress progress)
        {
            // The Failed branch keeps the last percentage, detail and step counter, so the overlay
            // still shows where the sync stopped.
            if (progress.Phase == SyncPhase.Failed)
            {
                HasError = true;
                ErrorMessage = progress.ErrorMessage
                    ?? "Erro desconhecido durante a sincronização.";
                // The step name is copied without a null fallback here, unlike the message above.
                StepName = progress.StepName;
                return;
            }

            HasError = false;
            ErrorMessage = string.Empty;
            StepName = progress.StepName;
            DetailMessage = progress.DetailMessage ?? string.Empty;
            // Out-of-range reports are pinned, e.g. 130 becomes 100 and -5 becomes 0.
            Percentage = Math.Clamp(progress.Percentage, 0, 100);
            // The cast truncates rather than rounds, so 42.9 displays as "42%".
            PercentageText = $"{(int)Percentage}%";

            // Reports with StepIndex 0 or less keep the previous counter text instead of blanking
            // it.
            if (progress.StepIndex > 0)
            {
                StepIndex = progress.StepIndex;
                TotalSteps = progress.TotalSteps;
                StepCounterText = $"Etapa {StepIndex} de {TotalSteps}";
            }
        }
    }
}
