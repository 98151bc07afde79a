/*
 * Stand-in for the flight simulator's SimConnect library, which can't be had here. It holds only
 * the member that the bridge stand-in calls to check that SimConnect.dll loads.
 */
public static class SimConnectLibrary
{
    // Where the library was loaded from, so the bridge can tell that it is the copy beside it.
    public static string Location()
    {
        return typeof(SimConnectLibrary).Assembly.Location;
    }
}
