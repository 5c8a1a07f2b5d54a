namespace IoTLoad
{
    public static class clsUtility
    {
        public const string contentType = "application/json";
        public const string dialogTitle = "IoTLoad";

        // Passwords that Simple3Des derives its key from
        public const string LicenseServerUrlPwd = "IoTLoad License Server";
        public const string UserKey = "IoTLoad User";

        // Key names in settings.ini, section "AddIn Settings"
        public const string keyValidLicense = "License";
        public const string keyValidEMail = "EMail";
        public const string keyExpiration = "Expiration Date";

        public static string expiration = "";
    }
}
