using System.Windows;

namespace DorriRo 
{
    public partial class App : Application
    {
    }
}
