/*
 * Registers the code-page encoding provider once, so encodings such as code page 850 can be
 * obtained.
 */
using System.Text;

namespace BackupManager.Core.Services;

public static class Encodings
{
    private static bool _registered;

    public static void EnsureRegistered()
    {
        if (_registered)
            return;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _registered = true;
    }
}
