namespace ZenteVik
{
    /// <summary>
    /// Return values shared by the scheduler's functions.
    /// </summary>
    public static class GlobalValues
    {
        public const int FUNCTION_SUCCESS = 1;
        public const int FUNCTION_FAILURE = -1;
    }
}
