using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FlexLib = Flex.Zenrolin.FlexLib;
using Util = Flex.Util;

using DAXWPF.Audio;
