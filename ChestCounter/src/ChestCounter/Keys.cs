/*
 * Holds the menu key-help line, given as three language variants to L.T.
 */
namespace ChestCounter;

public static class Keys
{
    public static string MenuHelp => L.T("↑ ↓ pour choisir, Entrée pour valider", "↑ ↓ to choose, Enter to confirm", "↑ ↓ para elegir, Intro para confirmar");
}
