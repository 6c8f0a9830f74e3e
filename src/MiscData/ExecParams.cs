/*
 * Holds the SupprIO flag, which InitDefaults resets to false.
 */
namespace MiscData
{
    public struct ExecParams
    {
        public bool SupprIO;

        public void InitDefaults()
        {
            SupprIO = false;
        }
    }
}
