/*
 * Holds the codec settings for the time-reduction task, both initially empty.
 */
using dbmng;
using mediaLib;

namespace taskLib
{
    public class TaskRunTimeReductionOptions
    {
        public string videoCodec = "";
        public string audioCodec = "";
    }
}
