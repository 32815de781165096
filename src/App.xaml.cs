using System.Windows;

namespace Velrinix;

public partial class App : Application;
