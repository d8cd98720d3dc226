namespace BackupManager.Core.Logging;

/// <summary>
/// Public key (PEM) for verifying signed owner logs.
/// </summary>
public static class OwnerLogKey
{
    /// <summary>
    /// Only the public half lives here; the matching private key produces the signatures.
    /// </summary>
    public const string PublicPem =
        "        -----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAwvzyUeMDINO0L8+naU4J\n" +
        "Nic45o8lfTqu/LAGTo8fHVmXcSAjaV2te9ZxWpEy50kAHCZq+dUYNXwhvXqjc7D8\n" +
        "MkAVabk4SOl8JAubatZmQs6l4PXF2Oxd+wlI8Hl3Z15U23AB4Sxy1dUMJaxAG4SJ\n" +
        "qz5Oad9yrTU4MyyRMMcHRqKo5YNp37e2nk1UPftCp/8SwORpK/fMCZyOYoUjFelZ\n" +
        "ubBAK5LyX0niSMlkXT1h7lx++eBdD9lYZZBd0Kp/742hzWs8GVLcw5RwaYJdPVIH\n" +
        "IgS/eeC+JsM1vtRgCwWknSBPhEwXyXEI1j2migL+fr6PH8BLF4G2ip4HK4BLr6CN\n" +
        "ESv10V9yjcSm9fMf/gIlYF4hHROTt+G4BKQXrSdjHSwPTQ9irOkmyxPOOiT6vvgn\n" +
        "lRP+lspblud0ClAXj9rolX9HF5wst/KNJWH5o7kMj5+mJfsCu3WxcN9kxyjnB1g6\n" +
        "ciS5yfesxs2e9gusrDLOGUEa9HshLSU0wM8cchS7pln5AgMBAAE=\n" +
        "-----END PUBLIC KEY-----";
}
