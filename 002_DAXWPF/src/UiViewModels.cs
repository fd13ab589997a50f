using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FlexLib = Flex.Zenrolin.FlexLib;
using Util = Flex.Util;
using Flex.UiWpfFramework.Controls.Radio;
using Flex.UiWpfFramework.Converters;
using Flex.UiWpfFramework.Mvc;
using Flex.UiWpfFramework.Mvvm;
using Flex.Zenrolin.FlexLib;

using CatWPF.ViewModels;
using ThinAudioGatewayForm;
