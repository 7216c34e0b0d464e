namespace TaldeRia.Core.Aukro.v1
{
    /// <summary>
    /// Starts at 1, so a default zero value matches no state.
    /// </summary>
    enum enStateType : byte
    {
        Rozpracovana = 1,
        Vystavit = 2,
        Vystavena = 3,
        Stornovat = 4,
        Stornovana = 5,
        Expirovana = 6, // skončila bez prodeje
        Ukoncena = 7,
        Zrusena = 8 // chyba - nepodařilo se, viz. chybové hlášení
    }
}
