namespace ShowCapScan
{

    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public partial class ErrorMessage
    {

        public ErrorMessage(string s)
        {
            InitializeComponent();
            RbError.AppendText(s);
        } // ErrorMessage

        private void button2_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        } // button2_Click
    } // ErrorMessage
} // ShowCapScan
