namespace SMSService
{
    partial class Service1
    {
        private void InitializeComponent()
        {
            this.ServiceName = "SAEAUTSMSService";
        }
    }
}
