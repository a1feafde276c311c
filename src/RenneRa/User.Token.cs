namespace RenneRa
{
    public partial class User
    {
        // advapi32 GetTokenInformation: the class asked for and the elevation types it reports.
        private enum TokenInformationClass
        {
            TokenElevationType = 18
        }

        private enum TokenElevationType
        {
            TokenElevationTypeDefault = 1,
            TokenElevationTypeFull = 2,
            TokenElevationTypeLimited = 3
        }
    }
}
