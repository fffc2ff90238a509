namespace X3.ElsterClient.GUI
{
    /// <summary>
    /// Übertragungsarten des Clients (Anmeldungssteuern).
    /// </summary>
    enum TransferType
    {
        UStVA,
        UStVA_DV,
        UStVA_SV,
        LStA
    }
}
