namespace MiscData
{
    public struct ExecParams
    {
        public bool SupprIO;

        public void gw()
        {
            SupprIO = false;
        }
    }
}
