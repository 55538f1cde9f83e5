public static class GlobalRuntimeValues
{
    public static string roamingPath;
}
