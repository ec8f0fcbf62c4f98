/*
 * Connects a scanner settings view model to its WPF controls. Buttons run view model commands, the
 * sound URL box and the scanner choice sync both ways, and the status, QR image, wait time and
 * test panel update one way. All bindings are made inside WhenActivated and disposed together when
 * the view deactivates. After the markup loads, theme resources are applied.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using YandexPay.Sdk.Wpf.ViewModels;

using Splat;

using Plugin.Sdk.Wpf.Services;

namespace YandexPay.Sdk.Wpf.Views
{
	public partial class ScannerConfigurationView : UserControl, IViewFor<ScannerConfigurationViewModel>
	{
		/// <summary>
		/// A dependency property backs ViewModel, so changes to it raise the notifications that
		/// WhenAnyValue observes.
		/// </summary>
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ScannerConfigurationViewModel), typeof(ScannerConfigurationView));

		public ScannerConfigurationViewModel ViewModel
		{
			get => (ScannerConfigurationViewModel) GetValue(ViewModelProperty);
			set => SetValue(ViewModelProperty, value);
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			// Null passes through, but any other type makes the cast throw.
			set => ViewModel = (ScannerConfigurationViewModel) value;
		}

		public ScannerConfigurationView()
		{
			this.InitializeComponent();

			// Bindings are rebuilt on each activation, and disposing them through disp stops stale
			// subscriptions from outliving the view.
			this.WhenActivated(disp =>
			{
				this.BindCommand(ViewModel, vm => vm.CloseCommand, 
					v => v.CloseButton)
					.DisposeWith(disp);

				this.BindCommand(ViewModel, vm => vm.SaveCommand, 
					v => v.SaveButton)
					.DisposeWith(disp);

				this.Bind(ViewModel, x => x.SoundUrl, x => x.SoundUrlInput.Text)
					.DisposeWith(disp);

				this.BindCommand(ViewModel, x => x.PlaySoundCommand,
					x => x.PlaySoundButton)
					.DisposeWith(disp);
				
				this.BindCommand(ViewModel, x => x.CheckScannerCommand,
					x => x.CheckScannerButton)
					.DisposeWith(disp);

				this.BindCommand(ViewModel, x => x.ShowScannerInfoCommand,
						x => x.CheckScannerInfoButton)
					.DisposeWith(disp);

				// The control is enabled only when both flags are false. For example, checking
				// true and soundBusy false gives false, which disables it.
				this.WhenAnyValue(x => x.ViewModel.IsCheckingScanner, x => x.ViewModel.IsSoundBusy, (checking, soundBusy) => !checking && !soundBusy)
					.BindTo(this, x => x.ScannerComboBox.IsEnabled)
					.DisposeWith(disp);
				
				this.WhenAnyValue(x => x.ViewModel.IsCheckingScanner, x => x.ViewModel.IsSoundBusy, (checking, soundBusy) => !checking && !soundBusy)
					.BindTo(this, x => x.SoundUrlInput.IsEnabled)
					.DisposeWith(disp);
				
				// A seconds suffix is appended, so 15 shows as "15 сек.".
				this.OneWayBind(ViewModel, vm => vm.ScanWaitingSeconds,
						v => v.ScanWaitingTextBlock.Text,seconds => $"{seconds} сек.")
					.DisposeWith(disp);

				this.OneWayBind(ViewModel, vm => vm.TestQrCode, 
						v => v.QrCodeImage.Source)
					.DisposeWith(disp);
				
				this.OneWayBind(ViewModel, vm => vm.ScannerStatusState, 
						v => v.StatusPanel.State)
					.DisposeWith(disp);
				
				this.OneWayBind(ViewModel, vm => vm.ScannerStatusMessage, 
						v => v.StatusPanel.Text)
					.DisposeWith(disp);
				
				// Collapsed rather than Hidden, so the hidden grid takes no layout space.
				this.OneWayBind(ViewModel, vm => vm.IsScanTestVisible, 
						v => v.ScanGrid.Visibility,(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed)
					.DisposeWith(disp);

				this.OneWayBind(ViewModel, vm => vm.Scanners,
						v => v.ScannerComboBox.ItemsSource)
					.DisposeWith(disp);
				
				this.Bind(ViewModel, vm => vm.SelectedScanner, v => v.ScannerComboBox.SelectedItem)
					.DisposeWith(disp);
				
			});

			// If no locator or ResourceService exists, the theme is skipped without error.
			Locator.Current?.GetService<ResourceService>()?.SetTheme(Resources);
		}
	}
}
