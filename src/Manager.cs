namespace ZenteVik
{
    /// <summary>
    /// Reads one value of a CONFIG_DATA configuration file, as Nucleus_GateWay.ReadData does.
    /// </summary>
    public static class Manager
    {
        public static int ReadData(string vsApp, string vsKey, ref string rsValue, string vsFile, ref string rsErr)
        {
            return Nucleus_GateWay.ReadData(vsApp, vsKey, ref rsValue, vsFile, ref rsErr);
        }
    }
}
