/*
 * Answers, frame by frame, whether a frame starts a new scene by walking a list of scene-start
 * frame numbers with a cursor, so the list must be ascending and frames must be asked about in
 * ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dbmng;

namespace mediaLib
{
    public class SceneChangeFrameMng
    {
        List<uint> listSceneChangeFirstFrames;
        int curIndex;

        public SceneChangeFrameMng(List<uint> _listSceneChangeFirstFrames)
        {
            listSceneChangeFirstFrames = _listSceneChangeFirstFrames;
            if (listSceneChangeFirstFrames.Count == 0) curIndex = -1;  // no scene changes
        }

        /// <summary>
        /// With list [0, 120], frame 0 returns true, 1 to 119 false, 120 true, then the cursor
        /// becomes -1 and every later call returns false.
        /// </summary>
        public bool IsSceneChangeFrame(int frameNb, LoggerMod logger)
        {
            if (curIndex < 0) return false;  // no more scene changes
            int curSceneChangeFrame = (int)listSceneChangeFirstFrames[curIndex];
            if (curSceneChangeFrame == frameNb)
            {
                curIndex++;
                if (curIndex >= listSceneChangeFirstFrames.Count) curIndex = -1;  //no more frames
                return true;
            }
            else if (curSceneChangeFrame < frameNb)
            {
                // The cursor does not move here, so after a skipped entry this error is logged on
                // every later call and no further scene change is reported.
                Console.WriteLine("Unexpected scd");
                logger.LogMessage(LoggerMod.Level.Error, "Unexpected scd");
            }
            return false;
        }
    }
}
