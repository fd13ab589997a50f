using AsyncAwaitBestPractices.MVVM;
using Flex.Smoothlake.FlexLib;
using Flex.UiWpfFramework.Mvvm;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls.Primitives;
namespace SmartSDR.ViewModels
{
  /// <summary>
  /// Holds one station for each ALE generation. Any of the three may be null, and nothing here
  /// requires that any be set.
  /// </summary>
  public class ALECompositeStation
  {
    #region Properties

    /// <summary>Gets or sets the ale2 g station.</summary>
    /// <value>The ale2 g station.</value>
    public ALE2GStation aLE2GStation { get; set; }

    /// <summary>Gets or sets the ale3 g station.</summary>
    /// <value>The ale3 g station.</value>
    public ALE3GStation aLE3GStation { get; set; }

    /// <summary>Gets or sets the ale4 g station.</summary>
    /// <value>The ale4 g station.</value>
    public ALE4GStation aLE4GStation { get; set; }

    #endregion
  }
}
