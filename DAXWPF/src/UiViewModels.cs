using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FlexLib = Flex.Smoothlake.FlexLib;
using Util = Flex.Util;
using Flex.UiWpfFramework.Controls.Radio;
using Flex.UiWpfFramework.Converters;
using Flex.UiWpfFramework.Mvc;
using Flex.UiWpfFramework.Mvvm;
using Flex.Smoothlake.FlexLib;

using CatWPF.ViewModels;
using ThinAudioGatewayForm;
