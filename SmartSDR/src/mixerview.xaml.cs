using SmartSDR.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SmartSDR
{
    public partial class UserControl1 : UserControl
    {

        public UserControl1()
        {

            InitializeComponent();

        }
    }
}
