/*
 * Off-screen indicator view for one slice, wired to its SliceViewModel, the panafall view model
 * and view, and the main view model. VisualState changes on the slice arrive through
 * PropertyChanged and are queued on the dispatcher. The VisualState setter then switches named
 * visual states, shifts the left indicator margin and has the PanafallView lay out its indicators
 * again. Tune buttons move the slice a third of the bandwidth either side of center, snapped to
 * the tune step. Close detaches everything once, on the dispatcher.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SmartSDR.Utils.Wpf;
using SmartSDR.ViewModels;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;

namespace SmartSDR.UserControls;

public partial class SliceOffScreenView : UserControl {
  private PanafallViewModel _panViewModel;
  private PanafallView _panView;
  private SliceViewModel _sliceViewModel;
  private MainViewModel _mainViewModel;
  /// <summary>
  /// Set by the first Close call so that later calls return at once.
  /// </summary>
  private bool _closing;

  public SliceOffScreenView(MainViewModel mainViewModel, PanafallViewModel panViewModel, PanafallView panView, SliceViewModel sliceViewModel) {
    InitializeComponent();

    _mainViewModel = mainViewModel;
    _panViewModel = panViewModel;
    _panView = panView;
    _sliceViewModel = sliceViewModel;

    DataContext = sliceViewModel;
    sliceViewModel.PropertyChanged += SliceViewModel_PropertyChanged;

    HorizontalAlignment = HorizontalAlignment.Left;
  }
  
  public SliceViewModel SliceViewModel {
    get => _sliceViewModel;
  }

  private SliceVisualState _visualState = SliceVisualState.OnScreenInfoLeft;

  public SliceVisualState VisualState {
    get => _visualState;
    set {
      // Each field is read into a local once, so the null check and the later use see the same
      // reference even if Close clears the field.
      var sliceViewModel = _sliceViewModel;
      if (sliceViewModel == null) return;

      var panView = _panView;
      if (panView == null) return;

      var prev = _visualState;
      // The new state is stored before the diversity check, so a diversity child records it
      // without any visual change.
      _visualState = value;

      // only a master slice (not a diversity child) changes its visual state.
      if (!sliceViewModel.DiversityChild) {
        switch (_visualState) {
          default:
            break;
          case SliceVisualState.OnScreenInfoLeft:
            VisualStateManager.GoToState(this, "OnScreenInfoLeft", true);
            // Indicator positions are recomputed only when the slice returns from an off-screen
            // state.
            if (prev is SliceVisualState.OffScreenLeft or SliceVisualState.OffScreenRight) {
              panView.UpdateOffScreenIndicatorPositions();
            }
            break;
          case SliceVisualState.OnScreenInfoRight:
            VisualStateManager.GoToState(this, "OnScreenInfoLeft", true);
            if (prev is SliceVisualState.OffScreenLeft or SliceVisualState.OffScreenRight) {
              panView.UpdateOffScreenIndicatorPositions();
            }
            break;
          case SliceVisualState.OffScreenLeft:
            // IsChecked is a nullable bool; compared to true, a null value takes the menu-open
            // branch. Both branches keep the margin's other sides and set only its left edge.
            if (panView.chkboxClosePanMenu.IsChecked == true) {
              VisualStateManager.GoToState(this, "OffScreenLeftMenuClosed", true);
              var margin = OffScreenIndicatorLeft.Margin;
              OffScreenIndicatorLeft.Margin = new Thickness(5, margin.Top, margin.Right, margin.Bottom);
              panView.UpdateOffScreenIndicatorPositions();
            }
            else {
              VisualStateManager.GoToState(this, "OffScreenLeftMenuOpen", true);
              var margin = OffScreenIndicatorLeft.Margin;
              OffScreenIndicatorLeft.Margin = new Thickness(65, margin.Top, margin.Right, margin.Bottom);
              panView.UpdateOffScreenIndicatorPositions();
            }
            break;
          case SliceVisualState.OffScreenRight:
            VisualStateManager.GoToState(this, "OffScreenRight", true);
            panView.UpdateOffScreenIndicatorPositions();
            break;
        }
      }
    }
  }

  /// <summary>
  /// Compares the offset with 0 and PanWidth. Leaving the screen needs an offset below 0 or above
  /// PanWidth, while returning accepts the edges themselves. With PanWidth 800, offset -5 turns
  /// OnScreenInfoLeft into OffScreenLeft, and 900 then goes straight to OffScreenRight.
  /// OnScreenInfoRight never changes here.
  /// </summary>
  private void UpdateVisualState(double offset) {
    var panViewModel = _panViewModel;

    const double LeftEdge = 0.0;
    var rightEdge = panViewModel.PanWidth;

    switch (_visualState) {
      case SliceVisualState.OnScreenInfoLeft:
        if (offset < LeftEdge) {
          VisualState = SliceVisualState.OffScreenLeft;
        }
        else if (offset > rightEdge) {
          VisualState = SliceVisualState.OffScreenRight;
        }
        break;
      case SliceVisualState.OffScreenLeft:
        if (offset > rightEdge) {
          VisualState = SliceVisualState.OffScreenRight;
        }
        else if (offset >= LeftEdge) {
          VisualState = SliceVisualState.OnScreenInfoLeft;
        }
        break;
      case SliceVisualState.OffScreenRight:
        if (offset < LeftEdge) {
          VisualState = SliceVisualState.OffScreenLeft;
        }
        else if (offset <= rightEdge) {
          VisualState = SliceVisualState.OnScreenInfoLeft;
        }
        break;
      case SliceVisualState.OnScreenInfoRight:
        break;
      default:
        break;
    }
  }

  public void UpdateOffScreenYIndex(int index) {
  }

  /// <summary>
  /// The first call wins. Removal from the parent Grid, unsubscribing and the optional view model
  /// close all run later on the dispatcher, and close_model reaches the view model's Close only
  /// when close_viewmodel is true.
  /// </summary>
  public void Close(bool close_viewmodel, bool close_model = false) {
    if (_closing) return;
    _closing = true;

    Dispatcher.BeginInvoke(() => {
      var parent = this.FindParent<Grid>();
      parent?.Children.Remove(this);

      var sliceVM = _sliceViewModel;
      if (sliceVM != null) {
        sliceVM.PropertyChanged -= SliceViewModel_PropertyChanged;

        if (close_viewmodel) {
          sliceVM.Close(close_model);
        }

        _sliceViewModel = null;
      }
    });
  }

  /// <summary>
  /// Closes this view, the slice view model and its model.
  /// </summary>
  public void Offscreen_Close(object sender, RoutedEventArgs e) {
    Close(true, true);
  }

  public void Offscreen_TuneRight(object sender, RoutedEventArgs e) {
    var sliceViewModel = _sliceViewModel;
    if (sliceViewModel == null) return;

    var panViewModel = _panViewModel;
    if (panViewModel == null) return;

    if (_mainViewModel.RadioViewModel == null) return;

    sliceViewModel.Active = true;

    // Targets a third of the bandwidth above center: center 14.1 and bandwidth 0.3 give 14.2, or
    // 14200000 after scaling by a million. Integer division by the tune step then drops any
    // remainder, so 14200450 with step 1000 becomes 14200000.
    var targetfreq = panViewModel.CenterFreq + (panViewModel.Bandwidth / 3.0);

    var tmpstep = sliceViewModel.TuneStep;
    var freqHz = (long)(targetfreq * 1000000);
    freqHz = (freqHz / tmpstep) * tmpstep;

    // Rounding to six decimals removes float noise left by scaling back with 0.000001.
    sliceViewModel.Freq = Math.Round(freqHz * 0.000001, 6);
  }

  public void Offscreen_TuneLeft(object sender, RoutedEventArgs e) {
    var sliceViewModel = _sliceViewModel;
    if (sliceViewModel == null) return;

    var panViewModel = _panViewModel;
    if (panViewModel == null) return;

    if (_mainViewModel.RadioViewModel == null) return;

    sliceViewModel.Active = true;

    // Same as tuning right, but a third of the bandwidth below center.
    var targetfreq = panViewModel.CenterFreq - (panViewModel.Bandwidth / 3.0);

    var tmpstep = sliceViewModel.TuneStep;
    var freqHz = (long)(targetfreq * 1000000);
    freqHz = (freqHz / tmpstep) * tmpstep;

    sliceViewModel.Freq = Math.Round(freqHz * 0.000001, 6);
  }

  #region Event Handlers

  private void SliceViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
    // Only VisualState changes are forwarded, queued on the dispatcher so the visual work runs on
    // the control's thread.
    if (e.PropertyName == "VisualState") {
      Dispatcher.BeginInvoke(() => {
        SliceViewModelPropertyChanged(e.PropertyName);
      });
    }
  }

  private void OffScreenIndicator_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
    var sliceViewModel = _sliceViewModel;
    var panViewModel = _panViewModel;
    if (sliceViewModel == null || panViewModel == null) return;

    sliceViewModel.Active = true;
    panViewModel.CenterFreq = sliceViewModel.Freq;
  }

  #endregion Event Handlers

  #region Private Methods

  private void SliceViewModelPropertyChanged(string propertyName) {
    var sliceViewModel = _sliceViewModel;
    // Checked again because Close may have cleared the reference before this queued call runs.
    if (sliceViewModel == null) return;

    switch (propertyName) {
      case "VisualState":
        VisualState = sliceViewModel.VisualState;
        break;
    }
  }

  #endregion Private Methods
}
