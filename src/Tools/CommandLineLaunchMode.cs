/*
 * Numbered command-line launch modes; None is zero, the default value.
 */
namespace QuataDor.Tools
{
    internal enum CommandLineLaunchMode
    {
        None = 0,
        Test = 1,
        Directories = 2,
        Send = 3,
        SendAll = 4,
        MailTest = 5,
        MailDebug = 6,
        Mail = 7
    }
}
