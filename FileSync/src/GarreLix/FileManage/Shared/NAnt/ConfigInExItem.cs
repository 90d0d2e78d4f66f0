/*
 * Holds one regex include or exclude pattern with its flag string and tests text against it with
 * StringHelper.RxTest.
 */
namespace GarreLix.FileManage.Shared.NAnt
{
    public class ConfigInExItem
    {
        public string RxPattern;
        public string RxFlags ;
        public bool Matches(string test)
        {
            return StringHelper.RxTest(test, RxPattern, RxFlags);
        }

        public ConfigInExItem()
        {}
    }
}
