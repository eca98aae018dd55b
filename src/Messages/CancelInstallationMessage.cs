/*
 * Empty class with no members; an instance carries only its type.
 */
namespace Welnevel.Ted.Installer.Messages
{
    class CancelInstallationMessage
    {
    }
}
