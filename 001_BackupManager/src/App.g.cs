namespace BackupManager {
    
    
    public partial class App : System.Windows.Application {
        public App() {
            BackupManager.Core.Services.Encodings.EnsureRegistered();
        }
        
        protected override void OnStartup(System.Windows.StartupEventArgs e) {
            LocalizationManager.Initialize();
            base.OnStartup(e);
        }
    }
}
