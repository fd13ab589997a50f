using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FlexLib = Flex.Smoothlake.FlexLib;
using Util = Flex.Util;

using DAXWPF.Audio;
