using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DAXWPF
{
}
