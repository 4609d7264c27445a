namespace IceEffect
{
    public partial class MainPage : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        internal System.Windows.Controls.Image image1;

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void 
        InitializeComponent() {
            System.Windows.Application.LoadComponent(this, new System.Uri("/IceEffect;component/MainPage.xaml", System.UriKind.Relative));
            this.image1 = ((System.Windows.Controls.Image)(this.FindName("image1")));
        }
    }
}
