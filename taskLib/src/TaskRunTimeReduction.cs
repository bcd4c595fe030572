using mediaLib;
using s3Lib;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using dbmng;
using System;
using System.Threading.Tasks;
using static dbmng.LoggerMod;
using System.Reflection;
using OpenCvSharp;

namespace taskLib
{
    public class TaskRunTimeReduction
    {
        /// <summary>
        /// Shared reporters. Before each failure return or throw, an error message is set on
        /// errorReporter. Each stage also reports its progress band through progReporter.
        /// </summary>
        dbMngLib.Reporters _reporters;
        bool _extraLogging;
        /// <summary>
        /// Passed to each OpticalFlow.GenerateFrames call.
        /// </summary>
        bool _printInfoOnFrames;

        /// <summary>
        /// Both tool paths are set once in the constructor and passed to every probe, extract,
        /// scene-detection and encode call.
        /// </summary>
        string ffprobePath = "";
        string ffmpegPath = "";

        string _awsAccessKey = "";
        string _awsSecretKey = "";
        string _awsRegion = "";
        bool _deleteTempFiles = true;

        /// <summary>
        /// Picks the ffprobe/ffmpeg locations. On Linux the bare command names are used. Elsewhere
        /// the .exe files are expected in the same directory as this assembly.
        /// </summary>
        public TaskRunTimeReduction(dbMngLib.Reporters reporters)
        {
            _reporters = reporters;
            var thisAppPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (OperatingSystem.IsLinux())
            {
                ffprobePath = "ffprobe";
                ffmpegPath = "ffmpeg";
            }
            else
            {
				ffprobePath = Path.Combine(thisAppPath, "ffprobe.exe");
				ffmpegPath = Path.Combine(thisAppPath, "ffmpeg.exe");
			}
		}

        /// <summary>
        /// Stores the AWS credentials and region. Call this before RunTask when the source or the
        /// output is on S3.
        /// </summary>
        public void SetAWSInfo(string awsAccessKey, string awsSecretKey, string awsRegion)
        {
            _awsAccessKey = awsAccessKey;
            _awsSecretKey = awsSecretKey;
            _awsRegion = awsRegion;
        }

        public void SetExtraLogging() { _extraLogging = true; }
        public void PrintInfoOnFrames() { _printInfoOnFrames = true; }

        public void SetDeleteTempFiles(bool del) { _deleteTempFiles = del; }

        /// <summary>
        /// Extracts every video frame into workDir and writes one WAV path per source audio track
        /// (audioTk_0.wav, audioTk_1.wav, …). It then returns those paths in track order for the
        /// encoder. With zero audio tracks the list is empty.
        /// </summary>
        private List<String> ExtractAllVideoFramesAndAudioTracks(SourceFileInfo srcFileInfo, string workDir, double tempo, LoggerMod logger, double startProgressPct, double endProgressPct)
        {
            List<String> audioTrackFilenames = new List<String>();

            for (int tk = 0; tk < srcFileInfo.nbOfAudioTracks; tk++)
            {
                string audioTrackTempFilename = Path.Combine(workDir, "audioTk_" + tk.ToString() + ".wav");
                audioTrackFilenames.Add(audioTrackTempFilename);
            }

            bool flexibleFrameRates = false;

            // The extractor reports progress between startProgressPct and endProgressPct. Those
            // are 5 and 10 when called from RunTaskWithLocallyUsableSource.
            VideoFrameExtractor vExtractor = new VideoFrameExtractor(logger, null, _extraLogging);
            vExtractor.ExtractFramesAndAudioTracks(
                ffmpegPath,
                srcFileInfo.sourceFilename, srcFileInfo.isInterlaced,
                out flexibleFrameRates, 0, -1,
                workDir, audioTrackFilenames, tempo, srcFileInfo.durationInFrames,
                startProgressPct, endProgressPct);
            // The extractor sets this through the out argument; the even-drop arithmetic below
            // assumes a constant frame rate, so such sources are rejected.
            if (flexibleFrameRates)
            {
                string msg = "Error - flexible frame rate sources are not supported";
                _reporters.errorReporter.SetErrorMessage(msg);
                throw new Exception(msg);
            }

            return audioTrackFilenames;
        }

        /// <summary>
        /// Writes the shortened sequence as newframesNNNNN.jpg into workDir. The source JPEGs are
        /// split into consecutive groups, and each group is passed to CreateFramesDrop1, which
        /// emits one frame fewer than it receives. The output counter runs across all groups, so
        /// numbering stays continuous.
        /// </summary>
        private void GenerateOutputFrames(
            string workDir,
            List<uint> listSceneChangeFirstFrames,
            List<FrameMotionVectorInfo> listMotionVectorInfo,
            double srcFrameRate,
            double tempo,
            LoggerMod logger,
            double startProgPct,
            double endProgPct
            )
        {
            // Next output frame number. Each group's count is added to it after the group is
            // written.
            int outputFrameCounter = 0;

            // Scene-change lookups are by absolute source frame index, so the manager is shared by
            // every group.
            SceneChangeFrameMng scMng = new SceneChangeFrameMng(listSceneChangeFirstFrames);

            // Process all frames by dropping 1 evenly.
            List<string> listSrcFrameFilenames = Directory.EnumerateFiles(workDir, "*.jpg").OrderBy(filename => filename).ToList();

            // The *.jpg listing is taken once, before any newframes file exists, so it holds only
            // source frames. Their zero-padded names make name order equal frame order.
            if (listSrcFrameFilenames.Count() < 2)
            {
                string msg = "Error - not enough frames in the source";
                _reporters.errorReporter.SetErrorMessage(msg);
                throw new Exception(msg);
            }

            int nbSourceFrames = listSrcFrameFilenames.Count();
            // Ideal position of the next kept frame in source-frame units, advanced by tempo for
            // each frame that matches it. Because it is a double, fractional drift carries across
            // groups.
            double destFrameCounter = 0;
            int reportProgPctCounter = 0;
            // The loop has no increment clause. srcFrameCounter advances by the size of each
            // group, so every source frame belongs to exactly one group.
            for (int srcFrameCounter = 0; srcFrameCounter < nbSourceFrames;)
            {
                // Reports about once per hundred source frames. The value is scaled into the
                // caller's band, e.g. 50% through with a 20–80 band gives 20 + 60 × 0.5 = 50.
                if (reportProgPctCounter > 100)
                {
                    double srcProgressPct = 100.0 * srcFrameCounter / nbSourceFrames;
                    
                    double exportingStartPct = startProgPct;
                    double exportingEndPct = endProgPct;
                    double subPct = exportingStartPct + ((exportingEndPct - exportingStartPct) * srcProgressPct / 100);
                    _reporters.progReporter.SetProgressPct(subPct);

                    reportProgPctCounter = 0;
                }

                // Collects the frames for one drop. Frames are taken while their index equals the
                // truncated ideal position, then the first frame that falls off that position is
                // included and the group is closed. Example with tempo 1.25: positions 0, 1.25,
                // 2.5, 3.75 match frames 0–3, position 5.0 does not match frame 4, so the group is
                // frames 0–4. The next group starts at frame 5 with the position at 5.0.
                List<string> listPtsForNextDrop = new List<string>();
                for (int i = srcFrameCounter; i < nbSourceFrames; i++)
                {
                    // At the end of the source the loop can run out before a mismatch, so the last
                    // group is whatever frames remain.
                    if ((int)destFrameCounter != i)
                    {
                        listPtsForNextDrop.Add(listSrcFrameFilenames[i]);
                        break;
                    }

                    listPtsForNextDrop.Add(listSrcFrameFilenames[i]);
                    destFrameCounter = destFrameCounter + tempo;
                }

                // Returns the number of frames written, which is the group size minus one.
                int nbOutputFramesForNewDrop = CreateFramesDrop1(listPtsForNextDrop, outputFrameCounter, workDir, srcFrameCounter, scMng, logger);
                outputFrameCounter = outputFrameCounter + nbOutputFramesForNewDrop;

                srcFrameCounter = srcFrameCounter + listPtsForNextDrop.Count();
                reportProgPctCounter = reportProgPctCounter + listPtsForNextDrop.Count();

                // Source frames are deleted once their group has been written. DeleteImg ignores
                // deletion errors.
                for (int i = 0; i < listPtsForNextDrop.Count(); i++)
                    TaskUtils.DeleteImg(listPtsForNextDrop[i]);
            }
        }


        /// <summary>
        /// Turns one group into output frames with one frame fewer. If a scene starts inside the
        /// group, the frame just before that cut is skipped. Otherwise the first five frames are
        /// blended into four by CreateFramesDrop1_MCFRC. srcFrameCounter is the absolute index of
        /// the group's first frame.
        /// </summary>
        private int CreateFramesDrop1(
            List<string> srcFramesForNextDrop, // In order from first frame to last frame
            int outputFrameCounter,
            string workDir,
            int srcFrameCounter,
            SceneChangeFrameMng scMng,
            LoggerMod logger)
        {
            int srcFrameWithSceneChange = -1;
            scMng.IsSceneChangeFrame(srcFrameCounter, logger);

            // Starts at 1 because a cut at the group's first frame leaves no earlier frame in this
            // group to skip. If several cuts fall in the group, the last one wins.
            for (int i = 1; i < srcFramesForNextDrop.Count(); i++)
            {
                if (scMng.IsSceneChangeFrame(i + srcFrameCounter, logger))
                {
                    // Index of the last frame of the outgoing scene. Dropping it there hides the
                    // removal at the cut.
                    srcFrameWithSceneChange = i - 1;
                }
            }

            // Don't do a frame calc drop on a clip shorter than 5 frames.  Drop the first one.
            if (srcFramesForNextDrop.Count < 5)
                srcFrameWithSceneChange = 0;

            // Groups of fewer than five frames are forced to index 0 just above, because the
            // optical-flow path needs five inputs. A one-frame group therefore yields no output.
            if (srcFrameWithSceneChange >= 0)
            {
                int actualNewFramesGeneratedCnt = 0;
                for (int i = 0; i < srcFramesForNextDrop.Count(); i++)
                {
                    if (i == srcFrameWithSceneChange) // Do not generate this frame.
                    {
                        continue;
                    }

                    // File.Copy without overwrite throws if the target exists. This relies on the
                    // fresh, randomly named work folder and on output numbers never repeating.
                    String strCounterNumber = outputFrameCounter.ToString().PadLeft(5, '0');
                    String fileName = Path.Combine(workDir, "newframes" + strCounterNumber + ".jpg");
                    System.IO.File.Copy(srcFramesForNextDrop[i], fileName);
                    outputFrameCounter++;
                    actualNewFramesGeneratedCnt++;
                }

                return actualNewFramesGeneratedCnt;
            }

            return CreateFramesDrop1_MCFRC(srcFramesForNextDrop, outputFrameCounter, workDir, logger);
        }

        /// <summary>
        /// Needs at least five frames, which CreateFramesDrop1 guarantees. The first five are
        /// interpolated into four new frames and the rest are copied unchanged.
        /// </summary>
        private int CreateFramesDrop1_MCFRC(
        List<string> srcFramesForNextDrop, // In order from first frame to last frame
        int outputFrameCounter,
        string workDir,
        LoggerMod logger)
        {
            // Starts at 4 for the four interpolated frames and grows by one per copied frame.
            // Example: an 11-frame group gives 4 + 6 = 10.
            int srcFrameCounter = 4;
            Create4FramesFrom5Frames(
                srcFramesForNextDrop[0], srcFramesForNextDrop[1], srcFramesForNextDrop[2],
                srcFramesForNextDrop[3], srcFramesForNextDrop[4],
                outputFrameCounter, workDir, logger);
            outputFrameCounter = outputFrameCounter + 4;

            // Copying resumes at index 5, the first frame not used by the interpolation.
            for (int leftIndex = srcFrameCounter + 1; leftIndex < srcFramesForNextDrop.Count(); leftIndex++)
            {
                // Copy frames that have not been generated into the output folder
                String strCounterNumber = outputFrameCounter.ToString().PadLeft(5, '0');
                String fileName = Path.Combine(workDir, "newframes" + strCounterNumber + ".jpg");
                System.IO.File.Copy(srcFramesForNextDrop[leftIndex], fileName);
                outputFrameCounter++;
                srcFrameCounter++;
            }

            return srcFrameCounter; // Return nb of new frames generated
        }

        private void Create2FramesFrom3Frames(
            string frame0, string frame1, string frame2,
            int outputFrameCounter, string workDir, LoggerMod logger)
        {
            OpticalFlow of = new OpticalFlow(logger);

            var lastSrcFrame = Cv2.ImRead(frame0, ImreadModes.Color);
            of.InitVideoSequence(lastSrcFrame);

            List<float> frameCalcFraction = new List<float>();
            {
                frameCalcFraction.Add(0.33f);
                var nextImage = Cv2.ImRead(frame1, ImreadModes.Color);
                of.AddNextVideoSequenceImage(nextImage);
                var listNewGeneratedFrames = of.GenerateFrames(frameCalcFraction, _printInfoOnFrames);

                frameCalcFraction[0] = 0.67f;
                var nextImage1 = Cv2.ImRead(frame2, ImreadModes.Color);
                of.AddNextVideoSequenceImage(nextImage1);
                var listNewGeneratedFrames1 = of.GenerateFrames(frameCalcFraction, _printInfoOnFrames);

				{
					string strCounterNumber = outputFrameCounter.ToString().PadLeft(5, '0');

					var path = Path.Combine(workDir, "newframes" + strCounterNumber + ".jpg");
					Cv2.ImWrite(path, listNewGeneratedFrames[0]);
					listNewGeneratedFrames[0].Dispose();

					string strCounterNumber1 = (outputFrameCounter + 1).ToString().PadLeft(5, '0');

					var path1 = Path.Combine(workDir, "newframes" + strCounterNumber1 + ".jpg");
					Cv2.ImWrite(path1, listNewGeneratedFrames1[0]);
					listNewGeneratedFrames1[0].Dispose();
				}
			}
        }

        private void Create3FramesFrom4Frames(
            string frame0, string frame1, string frame2, string frame3,
            int outputFrameCounter, string workDir, LoggerMod logger)
        {
            OpticalFlow of = new OpticalFlow(logger);

            var lastSrcFrame = Cv2.ImRead(frame0, ImreadModes.Color);
            of.InitVideoSequence(lastSrcFrame);

            List<float> frameCalcFraction = new List<float>();
            {
                frameCalcFraction.Add(0.25f);
                var nextImage = Cv2.ImRead(frame1, ImreadModes.Color);
                of.AddNextVideoSequenceImage(nextImage);
                var listNewGeneratedFrames = of.GenerateFrames(frameCalcFraction, _printInfoOnFrames);

		        string strCounterNumber = outputFrameCounter.ToString().PadLeft(5, '0');
                var path = Path.Combine(workDir, "newframes" + strCounterNumber + ".jpg");
                Cv2.ImWrite(path, listNewGeneratedFrames[0]);
                listNewGeneratedFrames[0].Dispose();

                frameCalcFraction[0] = 0.50f;
                var nextImage1 = Cv2.ImRead(frame2, ImreadModes.Color);
                of.AddNextVideoSequenceImage(nextImage1);
                var listNewGeneratedFrames1 = of.GenerateFrames(frameCalcFraction, _printInfoOnFrames);

		        string strCounterNumber1 = (outputFrameCounter + 1).ToString().PadLeft(5, '0');
                var path1 = Path.Combine(workDir, "newframes" + strCounterNumber1 + ".jpg");
                Cv2.ImWrite(path1, listNewGeneratedFrames1[0]);
                listNewGeneratedFrames1[0].Dispose();

                frameCalcFraction[0] = 0.75f;
                var nextImage2 = Cv2.ImRead(frame3, ImreadModes.Color);
                of.AddNextVideoSequenceImage(nextImage2);
                var listNewGeneratedFrames2 = of.GenerateFrames(frameCalcFraction, _printInfoOnFrames);
		        string strCounterNumber2 = (outputFrameCounter + 2).ToString().PadLeft(5, '0');
                var path2 = Path.Combine(workDir, "newframes" + strCounterNumber2 + ".jpg");
                Cv2.ImWrite(path2, listNewGeneratedFrames2[0]);
                listNewGeneratedFrames2[0].Dispose();
            }
        }

        /// <summary>
        /// Builds four frames from five inputs. The fractions 0.125, 0.375, 0.625 and 0.875 each go
        /// with the next input pair, so the four frames lie evenly in time, and each result is
        /// written to the next output number.
        /// </summary>
        private void Create4FramesFrom5Frames(
    string frame0, string frame1, string frame2, string frame3, string frame4,
    int outputFrameCounter, string workDir, LoggerMod logger)
        {

            // A single OpticalFlow instance is used for the whole sequence. Each
            // AddNextVideoSequenceImage call advances it by one input before the next frame is
            // generated.
            OpticalFlow of = new OpticalFlow(logger);

            var lastSrcFrame = Cv2.ImRead(frame0, ImreadModes.Color);
            of.InitVideoSequence(lastSrcFrame);

            // A one-element list whose value is overwritten before each GenerateFrames call, so
            // each call produces exactly one frame, read back as element [0].
            List<float> frameCalcFraction = new List<float>();
            {
                // If each fraction is taken within the pair just added, the frames fall at source
                // times 0.125, 1.375, 2.625 and 3.875. They are 1.25 apart, matching the 5/4
                // stretch of five inputs into four outputs.
                frameCalcFraction.Add(0.125f);
                var nextImage = Cv2.ImRead(frame1, ImreadModes.Color);
                of.AddNextVideoSequenceImage(nextImage);
                var listNewGeneratedFrames = of.GenerateFrames(frameCalcFraction, _printInfoOnFrames);

		        string strCounterNumber = outputFrameCounter.ToString().PadLeft(5, '0');
                var path = Path.Combine(workDir, "newframes" + strCounterNumber + ".jpg");
                Cv2.ImWrite(path, listNewGeneratedFrames[0]);
                // Each generated image is released right after it is written to disk.
                listNewGeneratedFrames[0].Dispose();

                frameCalcFraction[0] = 0.375f;
                var nextImage1 = Cv2.ImRead(frame2, ImreadModes.Color);
                of.AddNextVideoSequenceImage(nextImage1);
                var listNewGeneratedFrames1 = of.GenerateFrames(frameCalcFraction, _printInfoOnFrames);

		        string strCounterNumber1 = (outputFrameCounter + 1).ToString().PadLeft(5, '0');
                var path1 = Path.Combine(workDir, "newframes" + strCounterNumber1 + ".jpg");
                Cv2.ImWrite(path1, listNewGeneratedFrames1[0]);
                listNewGeneratedFrames1[0].Dispose();

                frameCalcFraction[0] = 0.625f;
                var nextImage2 = Cv2.ImRead(frame3, ImreadModes.Color);
                of.AddNextVideoSequenceImage(nextImage2);
                var listNewGeneratedFrames2 = of.GenerateFrames(frameCalcFraction, _printInfoOnFrames);
		        string strCounterNumber2 = (outputFrameCounter + 2).ToString().PadLeft(5, '0');
                var path2 = Path.Combine(workDir, "newframes" + strCounterNumber2 + ".jpg");
                Cv2.ImWrite(path2, listNewGeneratedFrames2[0]);
                listNewGeneratedFrames2[0].Dispose();

                frameCalcFraction[0] = 0.875f;
                var nextImage3 = Cv2.ImRead(frame4, ImreadModes.Color);
                of.AddNextVideoSequenceImage(nextImage3);
                var listNewGeneratedFrames3 = of.GenerateFrames(frameCalcFraction, _printInfoOnFrames);
		        // Writes to outputFrameCounter + 3. The caller adds 4 to its own counter after
		        // this returns.
		        string strCounterNumber3 = (outputFrameCounter + 3).ToString().PadLeft(5, '0');
                var path3 = Path.Combine(workDir, "newframes" + strCounterNumber3 + ".jpg");
                Cv2.ImWrite(path3, listNewGeneratedFrames3[0]);
                listNewGeneratedFrames3[0].Dispose();
            }
        }

        /// <summary>
        /// Runs the whole shortening job on a local source path. It returns 0 on success, 2 for a
        /// non-.mov output, 3 when the tempo is out of range, and 1 when any stage throws, with the
        /// message set on errorReporter.
        /// </summary>
        public int RunTaskWithLocallyUsableSource(
            string srcFile,
            string outputFile,
            double timeReductionSeconds,
            TaskRunTimeReductionOptions timeReductionOptions,
            string[] flagArray,
            LoggerMod logger)
        {
			// The comparison is case-insensitive, so ".MOV" is accepted.
			if (System.IO.Path.GetExtension(outputFile).ToLower() != ".mov")
			{
				_reporters.errorReporter.SetErrorMessage("Output file must have .mov extension.  Is set to " + outputFile);
				return 2;
			}

            logger.LogMessage(Level.Info, "getting source info");

            SourceFileInfo srcFileInfo = new SourceFileInfo();

            // Progress band boundaries: 5–10 extraction, 10–15 scene detection, 20–80 frame
            // generation, 80–90 encoding. RunTask uses 0–5 and 90–100.
            double progPctExtractingStart5 = 5;
            double progPctSceneDetectionStart10 = 10;
            double progPctExportingStart15 = 15;
            double progPctGeneratingStart20 = 20;
            double progPctEncodingStart80 = 80;

            MediaFileInfo mInfo = new MediaFileInfo(logger);
            if (_extraLogging)
                mInfo.SetExtraLogging();
            mInfo.GetVideoInfo(ffprobePath, srcFile, ref srcFileInfo);

            _reporters.progReporter.SetProgressPct(progPctExtractingStart5);

            double srcDurationSeconds = srcFileInfo.durationSec;

            // Target length of the shortened clip. A negative timeReductionSeconds would lengthen
            // it.
            double reducedClipDurationSec = srcDurationSeconds - timeReductionSeconds;

			// Speed factor; for example, a 10 s source reduced by 2 s gives 10 / 8 = 1.25. A
			// reduced length of 0 gives +Infinity, and a negative one gives a negative tempo, so
			// both are rejected below.
			double tempo = srcDurationSeconds / reducedClipDurationSec;

            Console.WriteLine("Reduce time from " + srcDurationSeconds.ToString() + "s to " + reducedClipDurationSec.ToString() + "s");
            Console.WriteLine("tempo: " + tempo.ToString());

            // 1.25 is the largest factor allowed. A reduction of 2.5 s from 10 s gives 1.33 and
            // returns 3. Both early returns happen before any temp folder exists, so nothing needs
            // cleanup.
            if (tempo > 1.25 || tempo < 0)
            {
				string msg = "Time reduction too strong, from " + srcDurationSeconds.ToString() + "s to " + reducedClipDurationSec.ToString() + "s.  Exceeds 25%.";
                _reporters.errorReporter.SetErrorMessage(msg);
                return 3;
            }


			string tmpBaseFolder = TaskUtils.GetTaskRunTempFolderParent();
            Directory.CreateDirectory(tmpBaseFolder);

            // A random subfolder per run keeps the frames of concurrent runs apart. It is removed
            // in the finally block when _deleteTempFiles is set.
            string tmpFolder = Path.Combine(tmpBaseFolder, Path.GetRandomFileName());
            Directory.CreateDirectory(tmpFolder);

            {
                Console.WriteLine("temp folder: " + tmpFolder);
			}

			logger.LogMessage(Level.Info, "ready to process source");

            try
            {
                // Frames land in tmpFolder as frame00001.jpg-style names, which the pattern below
                // and the *.jpg listing in GenerateOutputFrames depend on.
                List<string> sourceAudioTrackTempNameArr = ExtractAllVideoFramesAndAudioTracks(
                    srcFileInfo, tmpFolder,
                    tempo, logger, progPctExtractingStart5, progPctSceneDetectionStart10);

				_reporters.progReporter.SetProgressPct(progPctSceneDetectionStart10);

				logger.LogMessage(Level.Info, "process source (2)");

                SceneChangeDetection sceneChangeDetection =
                    new SceneChangeDetection(logger, _reporters, _extraLogging);

                // Intermediate .mp4 path handed to scene detection. It is then read for motion
                // vectors and deleted afterward.
                string randName = Path.Combine(tmpFolder, Path.GetRandomFileName()) + ".mp4";
                // ffmpeg image-sequence pattern: %05d is a five-digit, zero-padded frame number.
                string srcFramesFilenamePattern = Path.Combine(tmpFolder, "frame%05d.jpg");
                List<uint> listSceneChangeFirstFrames =
                    sceneChangeDetection.GetFirstFrameOfScenes(
                        ffmpegPath, srcFramesFilenamePattern, randName, srcFileInfo.durationInFrames,
                        progPctSceneDetectionStart10, progPctExportingStart15);

				logger.LogMessage(Level.Info, "process source (3)");

                MotionVectors mvec = new MotionVectors(logger);
                if (_extraLogging)
                    mvec.SetExtraLogging();
                List<FrameMotionVectorInfo> motionVectorInfo = mvec.GetFrameMotionVectorInfoFromMP4(randName);

                _reporters.progReporter.SetProgressPct(progPctExportingStart15);

                if(_deleteTempFiles)
                    System.IO.File.Delete(randName);

				logger.LogMessage(Level.Info, "process source (4)");

				Console.WriteLine("\nStart Generating new frames...\n");

                var stopWatch = System.Diagnostics.Stopwatch.StartNew();
                // Must run after scene detection, whose first-frame list drives where frames are
                // dropped.
                GenerateOutputFrames(
                    tmpFolder,
                    listSceneChangeFirstFrames, motionVectorInfo, srcFileInfo.frameRate,
                    tempo,
                    logger,
                    progPctGeneratingStart20, progPctEncodingStart80
                    );

                stopWatch.Stop();
                Console.WriteLine("Generated frames took: " + stopWatch.Elapsed.ToString());

                // Encode
                EncodeVideo encodeVid = new EncodeVideo(logger, _reporters, _extraLogging);
                // Audio track paths in the order the extractor used them.
                string[] audioTrackTempNameArr = new string[sourceAudioTrackTempNameArr.Count];
                sourceAudioTrackTempNameArr.CopyTo(audioTrackTempNameArr);
                TimingGen timeGen = new TimingGen(10, 10, logger);
                long fpsNumerator; long fpsDenominator;
                // Converts the decimal source frame rate into the integer numerator/denominator
                // pair the encoder takes.
                timeGen.SetupFrameRateNumDen(srcFileInfo.frameRate, out fpsNumerator, out fpsDenominator);

                logger.LogMessage(Level.Info, "start final encode");

                // Source length in frames, truncated; for example, 10 s at 29.97 fps gives 299.
                int clipDurationInFrames = (int)(srcFileInfo.durationSec * srcFileInfo.frameRate);
                encodeVid.EncodeToMov(ffmpegPath, tmpFolder, audioTrackTempNameArr, (int)fpsNumerator, (int)fpsDenominator, 
                    outputFile, clipDurationInFrames, progPctEncodingStart80, 90,
                    timeReductionOptions.videoCodec, timeReductionOptions.audioCodec);
                Console.WriteLine("");
                Console.WriteLine("Wrote: " + outputFile);

                // Stops at 90. RunTask raises it to 100, or reports 90–100 during an S3 upload.
                _reporters.progReporter.SetProgressPct(90);

             }
            catch (Exception e)
            {
                this._reporters.errorReporter.SetErrorMessage(e.Message);
                return 1;
            }
            finally
            {
                // Runs after both success and failure. The recursive delete removes any leftover
                // frames and WAVs.
                if(_deleteTempFiles)
                    System.IO.Directory.Delete(tmpFolder, true);
            }

            return 0;
        }

        public async Task<int> RunTask(
            string srcFile,
            string outputFile,
            double timeReductionSeconds,
            TaskRunTimeReductionOptions timeReductionOptions,
            string[] flagArray,
            LoggerMod logger)
        {
            // Stays empty unless the output is on S3. The finally block uses it to decide between
            // uploading and just finishing.
            string s3OutputFile = "";

			string tmpBaseFolder = TaskUtils.GetTaskRunTempFolderParent();

			bool taskSuccess = false;

			logger.LogMessage(Level.Info, "runTask/start");
			logger.LogMessage(Level.Info, "tmpFolder: " + tmpBaseFolder);

			if (outputFile.StartsWith("s3://"))
            {
				logger.LogMessage(Level.Info, "runTask/s3 source, will localize");
                s3OutputFile = outputFile;
                outputFile = Path.Combine(tmpBaseFolder, "tmp" + System.Guid.NewGuid().ToString() + Path.GetFileName(outputFile));
            }

			// Checked after the S3 mapping. An http target is refused before anything is
			// downloaded.
			if (outputFile.StartsWith("\"http") || outputFile.StartsWith("http"))
            {
				_reporters.errorReporter.SetErrorMessage("http target not supported");
				return 1;
			}
			// The using declaration disposes the manager when this try block is left, before the
			// finally runs.
			try
            {
                using SourceFileManager srcFileManager = new SourceFileManager();

				// Reports progress 0–5 while making the source available locally.
				srcFile = await srcFileManager.GetSourceThatCanBeUsedLocally(
					srcFile,
					this._awsRegion,
					this._awsAccessKey, this._awsSecretKey,
					tmpBaseFolder,
					this._reporters.progReporter, 0, 5, logger);
            
				int result = RunTaskWithLocallyUsableSource(
                    srcFile,
                    outputFile,
                    timeReductionSeconds,
                    timeReductionOptions,
                    flagArray,
                    logger);

                if (result == 0)
                {
					taskSuccess = true;
				}

				return result;
			}
			catch (Exception e)
            {
				this._reporters.errorReporter.SetErrorMessage(e.Message);
				return 1;
			}
			finally
            {
				// The finally runs even after the returns above, so the upload happens after the
				// return value has been chosen.
				if (s3OutputFile != "")
                {
                    try
                    {
                        // Only a zero result uploads. On failure the local file is still deleted
                        // below.
                        if (taskSuccess)
                        {
                            logger.LogMessage(LoggerMod.Level.Info, "runTask/finishing, upload to S3");

                            // Parse the S3 URI
                            s3Utils s3u = new s3Utils();
                            Uri uri = new Uri(s3OutputFile);
                            string bucketName = uri.Host;
                            string keyName = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));

                            // Upload progress is reported from 90 to 100.
                            var result = await s3u.UploadFileAsync(
                                bucketName,
                                keyName,
                                outputFile,
                                this._awsRegion,
                                 this._awsAccessKey,
                                 this._awsSecretKey,
                                 this._reporters.progReporter,
                                 90,
                                 100,
                                 logger);

                            // A failed upload records an error and fails the run: the return value
                            // is already set, so it is thrown.
                            if (!result.Success)
                            {
                                _reporters.errorReporter.SetErrorMessage(result.ErrorMessage);
                                throw new Exception(result.ErrorMessage);
                            }

                            _reporters.progReporter.SetProgressPct(100);
                            logger.LogMessage(LoggerMod.Level.Info, "runTask/finishing, upload to S3 done");
                        }
                    }
                    finally
                    {
                        // The inner finally removes the local output whether the task failed, the
                        // upload failed or the upload succeeded.
                        if (File.Exists(outputFile))
                        {
                            File.Delete(outputFile);
                        }
                    }
                }
                else
                {
                    // For local outputs, progress is set to 100 whether or not the task succeeded.
                    _reporters.progReporter.SetProgressPct(100);
                    logger.LogMessage(LoggerMod.Level.Info, "runTask/finishing");
                }
            }
        }

    }
}
