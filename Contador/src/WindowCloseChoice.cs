/*
 * Lists the three outcomes a window close request can resolve to.
 */
namespace Contador;

public enum WindowCloseChoice
{
    Cancel,
    Background,
    Exit,
}
