using DAXWPF;
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR.Applications
{
}
