using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using dbmng;
using mediaLib;
using OpenCvSharp;

namespace taskLib
{
    /// <summary>
    /// Codec settings for the final encode, handed unchanged to EncodeVideo.EncodeToMov.
    /// </summary>
    public class TaskRunFRCOptions
    {
        public string videoCodec = "";
        public string audioCodec = "";
    }
    public class TaskRunFRC
    {
        /// <summary>
        /// Tool paths are resolved once in the constructor and used by every ffprobe and ffmpeg
        /// call in the run.
        /// </summary>
        string ffprobePath = "";
        string ffmpegPath = "";
        /// <summary>
        /// AWS settings stay empty until SetAWSInfo is called; they are used both to fetch an S3
        /// source and to upload an S3 output.
        /// </summary>
        string _awsAccessKey = "";
        string _awsSecretKey = "";
        string _awsRegion = "";
        dbMngLib.Reporters _reporters;
        bool _extraLogging = false;
        bool _printInfoOnFrames = false;
        /// <summary>
        /// When false, the work folder and the temporary MP4 stay on disk after the run.
        /// </summary>
        bool _deleteTempFiles = true;
        public TaskRunFRC(dbMngLib.Reporters reporters)
        {
            _reporters = reporters;
            // On Linux the tools are found through PATH; on any other platform the executables
            // must sit beside this assembly.
            if (System.OperatingSystem.IsLinux())
            {
                ffprobePath = "ffprobe";
                ffmpegPath = "ffmpeg";
            }
            else
            {
                //assume it is windows
                string progFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                ffprobePath = Path.Combine(progFolder, "ffprobe.exe");
                ffmpegPath = Path.Combine(progFolder, "ffmpeg.exe");
            }
        }
        public void SetDeleteTempFiles(bool del)
        {
            _deleteTempFiles = del;
        }
        public void SetAWSInfo(string awsAccessKey, string awsSecretKey, string awsRegion)
        {
            _awsAccessKey = awsAccessKey;
            _awsSecretKey = awsSecretKey;
            _awsRegion = awsRegion;
        }
        public void SetExtraLogging()
        {
            _extraLogging = true;
        }
        public void PrintInfoOnFrames()
        {
            _printInfoOnFrames = true;
        }
        /// <summary>
        /// Returns 0 on success, 2 when the output extension is wrong and 1 when any step in the
        /// pipeline throws; the error text goes to the error reporter.
        /// </summary>
        private int RunTaskWithLocallyUsableSource(string srcFile,
                                                string outputFile,
                                                double outputFrameRate, 
                                                TaskRunFRCOptions frcOptions, 
                                                string[] flagArray,
                                                 LoggerMod logger)
        {
            long outputFrameRateNum = 0; //num
            // The extension check ignores case, so ".MOV" passes, and it runs before any probing
            // or temp folder creation.
            if (Path.GetExtension(outputFile).ToLower() != ".mov")
            {
                _reporters.errorReporter.SetErrorMessage("Output file must have .mov extension.  Is set to " + outputFile);
                return 2;
            }

            logger.LogMessage(LoggerMod.Level.Info, "getting source info");
            SourceFileInfo srcFileInfo = new SourceFileInfo();
            // These percentages split this method's share of overall progress into stages; later
            // calls receive them as start and end points.
            double startPctMediaInfo = 5;
            double endPctMediaInfo = 10;
            double startPctPreSceneChange = 15;
            double endPctPreSceneChange = 20;
            double endPctFirstPassFrameGen = 80;

            logger.LogMessage(LoggerMod.Level.Info, "getting source info(2)");
            MediaFileInfo mediaFileInfoHelper = new  MediaFileInfo(logger);
            if (_extraLogging)
            {
                mediaFileInfoHelper.SetExtraLogging();
            }
            logger.LogMessage(LoggerMod.Level.Info, "getting source info(3)");
            // Fills srcFileInfo through the ref argument by running ffprobe on the source.
            mediaFileInfoHelper.GetVideoInfo(ffprobePath, srcFile, ref srcFileInfo);
            logger.LogMessage(LoggerMod.Level.Info, "getting source info(4)");

            _reporters.progReporter.SetProgressPct(startPctMediaInfo);
            double tempo;
            // The snapped rate replaces the probed one, so all later stages, including timing
            // generation, work at the adjusted rate; tempo is then applied to the audio during
            // extraction.
            srcFileInfo.frameRate = AdjustSourcePlaybackSpeed(srcFileInfo.frameRate, outputFrameRate, out tempo);
            string tempFolderParent = TaskUtils.GetTaskRunTempFolderParent();
            Directory.CreateDirectory(tempFolderParent);
            // A random subfolder keeps runs that share the same temp parent from overwriting each
            // other's frames.
            string workDir = Path.Combine(tempFolderParent, Path.GetRandomFileName());
            Directory.CreateDirectory(workDir);

            Console.WriteLine("temp folder: " + workDir);

            logger.LogMessage(LoggerMod.Level.Info, "ready to process source");

            int retValue = 0;
            try
            {
                //extract all frames
                List<string> audioTracksFilenames = ExtractAllVideoFramesAndAudioTracks(srcFileInfo, workDir, tempo, logger, startPctMediaInfo, endPctMediaInfo);
                _reporters.progReporter.SetProgressPct(endPctMediaInfo);

                logger.LogMessage(LoggerMod.Level.Info, "process source (2)");
                SceneChangeDetection sceneChangeDetection = new SceneChangeDetection(logger, _reporters, _extraLogging);

                string tmpMP4FileName = Path.Combine(workDir, Path.GetRandomFileName()) + ".mp4";
                // The %05d pattern covers the extracted frames; the zero padding keeps their name
                // order equal to their frame order.
                string srcImgBaseFilename = Path.Combine(workDir, "frame%05d.jpg");
                // Scene detection also encodes the frames into tmpMP4FileName, and the motion
                // vector step below reads that file, so the two calls must stay in this order.
                List<uint> listSceneChangeFirstFrames = sceneChangeDetection.GetFirstFrameOfScenes(ffmpegPath, srcImgBaseFilename, tmpMP4FileName, srcFileInfo.durationInFrames, endPctMediaInfo, startPctPreSceneChange);

                logger.LogMessage(LoggerMod.Level.Info, "process source (3)");
                logger.LogMessage(LoggerMod.Level.Info, tmpMP4FileName);
                MotionVectors motionVectors = new MotionVectors(logger);
                if (_extraLogging)
                {
                    motionVectors.SetExtraLogging();
                }
                // The temporary MP4 is deleted only after this read finishes.
                List<FrameMotionVectorInfo> listMotionVectorInfo = motionVectors.GetFrameMotionVectorInfoFromMP4(tmpMP4FileName);
                _reporters.progReporter.SetProgressPct(startPctPreSceneChange);

                if (_deleteTempFiles)
                {
                    File.Delete(tmpMP4FileName);
                }
                logger.LogMessage(LoggerMod.Level.Info, "process source (4)");

                Console.WriteLine("\nStart Generating new frames...\n");
                Stopwatch sw = Stopwatch.StartNew();

                // Reads and deletes each extracted JPEG and writes newframesNNNNN.jpg files into
                // workDir, which EncodeToMov then consumes.
                GenerateOutputFrames(workDir,
                                     listSceneChangeFirstFrames,
                                     listMotionVectorInfo,
                                     srcFileInfo.frameRate, 
                                     outputFrameRate, 
                                     logger, 
                                     endPctPreSceneChange,
                                     endPctFirstPassFrameGen);

                sw.Stop();
                Console.WriteLine("Generated frames took: " + sw.Elapsed.ToString());

                EncodeVideo encodeVideo = new EncodeVideo(logger, _reporters, _extraLogging);
                string[] audioTracksArray = new string[audioTracksFilenames.Count];
                audioTracksFilenames.CopyTo(audioTracksArray);
                
                // This TimingGen is used only to express outputFrameRate as an integer numerator
                // and denominator for the encoder.
                TimingGen timingGen = new TimingGen(10, 10, logger);
                long outputFrameRateDenom = 0;  //denom
                timingGen.SetupFrameRateNumDen(outputFrameRate, out outputFrameRateNum, out outputFrameRateDenom);

                logger.LogMessage(LoggerMod.Level.Info, "start final encode");
                // The count is truncated: for example, 10.5 s at 29.97 fps gives 314.685, which
                // becomes 314 frames.
                int numberOfOutputFrames = (int)(srcFileInfo.durationSec * outputFrameRate);
                // Encoding reports progress from 80 to 90, leaving 90–100 for an optional upload
                // in RunTask.
                encodeVideo.EncodeToMov(ffmpegPath, 
                                        workDir,
                                        audioTracksArray,
                                        (int)outputFrameRateNum, 
                                        (int)outputFrameRateDenom,
                                        outputFile, numberOfOutputFrames, 
                                        endPctFirstPassFrameGen, 
                                        90, 
                                        frcOptions.videoCodec, 
                                        frcOptions.audioCodec);
                Console.WriteLine("");
                Console.WriteLine("Wrote: " + outputFile);
                _reporters.progReporter.SetProgressPct(90);
            }
            catch (Exception exc)
            {
                // Any exception from the stages above, including ones that already set an error
                // message, is turned into return code 1.
                _reporters.errorReporter.SetErrorMessage(exc.Message);
                retValue = 1;
            }
            finally
            {
                if (_deleteTempFiles)
                {
                    // Recursive delete removes leftover frames, audio tracks and encoder files
                    // whether the run succeeded or failed.
                    Directory.Delete(workDir, true);
                }
            }
            return retValue;        
        }
        /// <summary>
        /// Public entry point returning the same codes as RunTaskWithLocallyUsableSource, or 1 for
        /// an http target or an exception during source localization.
        /// </summary>
        public async Task<int> RunTask(string srcFile,
                                string outputFile,
                                double outputFrameRate, 
                                TaskRunFRCOptions frcOptions, 
                                string[] flagArray,
                                LoggerMod logger)
        {
            string s3OutputFile = "";
            // The shared temp parent holds both any downloaded source and the local copy of an S3
            // output.
            string workFolder = TaskUtils.GetTaskRunTempFolderParent();
            bool taskSuccess = false;
            logger.LogMessage(LoggerMod.Level.Info, "runTask/start");
            logger.LogMessage(LoggerMod.Level.Info, "tmpFolder: " + workFolder);
            if (outputFile.StartsWith("s3://"))
            {
                logger.LogMessage(LoggerMod.Level.Info, "runTask/s3 source, will localize");
                s3OutputFile = outputFile;
                // The GUID prefix makes the local name unique while keeping the original file
                // name, so the .mov check still applies to it.
                outputFile = Path.Combine(workFolder, "tmp" + Guid.NewGuid().ToString() + Path.GetFileName(outputFile));
            }

            // The check runs after the S3 rewrite, so only plain or quoted http targets are
            // rejected here.
            if (outputFile.StartsWith("\"http") || outputFile.StartsWith("http"))
            {
                _reporters.errorReporter.SetErrorMessage("http target not supported");
                return 1;
            }
            try
            {
                // The manager is disposed once processing ends, after the source it produced has
                // been used.
                using (SourceFileManager srcFileManager = new SourceFileManager())
                {
                    // Source localization reports progress from 0 to 5.
                    srcFile = await srcFileManager.GetSourceThatCanBeUsedLocally(srcFile, _awsRegion, _awsAccessKey, _awsSecretKey,
                        workFolder, _reporters.progReporter, 0, 5, logger);
                    int retVal = RunTaskWithLocallyUsableSource(srcFile, outputFile, outputFrameRate, frcOptions, flagArray, logger);
                    if (retVal == 0)
                    {
                        taskSuccess = true;
                    }
                    return retVal;
                }
            }
            catch (Exception exc)
            {
                _reporters.errorReporter.SetErrorMessage(exc.Message);
                return 1;
            }
            finally
            {
                // This runs after either return above; the upload happens only when the local run
                // returned 0.
                if (s3OutputFile != "")
                {
                    try
                    {
                        if (taskSuccess)
                        {
                            logger.LogMessage(LoggerMod.Level.Info, "runTask/finishing, upload to S3");
                            s3Lib.s3Utils s3u = new s3Lib.s3Utils();
                            Uri uri = new Uri(s3OutputFile);
                            string bucketName = uri.Host;
                            string objName = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
                            var result = await s3u.UploadFileAsync(bucketName, objName, outputFile, _awsRegion, _awsAccessKey, _awsSecretKey, 
                                _reporters.progReporter, 90, 100, logger);
                            if (!result.Success)
                            {
                                _reporters.errorReporter.SetErrorMessage(result.ErrorMessage);
                                // the output never reached S3, so the run fails
                                throw new Exception(result.ErrorMessage);
                            }
                            _reporters.progReporter.SetProgressPct(100);
                            logger.LogMessage(LoggerMod.Level.Info, "runTask/finishing, upload to S3 done");
                        }
                    }
                    finally
                    {
                        // The local output is removed whether the upload succeeded, failed or
                        // never ran.
                        if (File.Exists(outputFile))
                        {
                            File.Delete(outputFile);
                        }
                    }
                }
                else
                {
                    // Without an S3 target, progress is set to 100 regardless of the returned
                    // code.
                    _reporters.progReporter.SetProgressPct(100);
                    logger.LogMessage(LoggerMod.Level.Info, "runTask/finishing");
                }
            }
        }

        double AdjustSourcePlaybackSpeed(double srcFrameRate, double outputFrameRate, out double tempo)
        {
            // snaps the source frame rate to the output rate (or its double or half) when it is close,
            // so source frames map evenly onto output frames; tempo keeps the audio in step.
            tempo = 1.0;
            // Example: source 23.976 with output 24 gives a ratio of 0.999, so the method returns
            // 24 with tempo 24/23.976 ≈ 1.001.
            double ratio = srcFrameRate/outputFrameRate;
            if (ratio > 0.95 && ratio < 1.05)
            {
                tempo = outputFrameRate/srcFrameRate;
                return outputFrameRate; //1:1
            }

            if (ratio > 1.9 && ratio < 2.1)
            {
                // Example: source 50 with output 25 gives a ratio of 2, so the method returns 50
                // with tempo 1.0; each output frame then maps onto two source frames.
                tempo = (outputFrameRate*2)/srcFrameRate;
                return outputFrameRate*2;  //2:1
            }


            if (ratio > 0.475 && ratio < 0.525)
            {
                // Example: source 12 with output 24 gives a ratio of 0.5, so the method returns 12
                // with tempo 1.0.
                tempo = (outputFrameRate*0.5)/srcFrameRate;
                return outputFrameRate*0.5;  //1:2
            }
            // Outside all three bands, for example source 60 with output 24 (ratio 2.5), the rate
            // is unchanged, tempo stays 1.0 and interpolation handles the mismatch.
            return srcFrameRate;
        }

        /// <summary>
        /// Builds one WAV path per audio track before extraction; the extractor writes those files,
        /// and the list is returned for the final encode.
        /// </summary>
        List<string> ExtractAllVideoFramesAndAudioTracks(SourceFileInfo srcFileInfo, string workDir, double tempo, LoggerMod logger,
                                                    double startProgressPct, double endProgressPct)
        {
            List<string> audioTracksFilenames = new List<string>();
            for (int i = 0; i < srcFileInfo.nbOfAudioTracks; i++)
            {
                string audioTrack_i = Path.Combine(workDir, "audioTk_" + i.ToString() + ".wav");
                audioTracksFilenames.Add(audioTrack_i);
            }

            bool isFlexFrameRate = false;
            VideoFrameExtractor frameExtractor = new VideoFrameExtractor(logger, _reporters, _extraLogging);
            frameExtractor.ExtractFramesAndAudioTracks(ffmpegPath, srcFileInfo.sourceFilename, srcFileInfo.isInterlaced, out isFlexFrameRate, 
                                            0, -1,
                                            workDir, audioTracksFilenames, tempo, srcFileInfo.durationInFrames, startProgressPct, endProgressPct);
            // The message is reported here and thrown; the caller's catch then reports it again
            // and returns 1.
            if (isFlexFrameRate)
            {
                string message = "Error - flexible frame rate sources are not supported";
                _reporters.errorReporter.SetErrorMessage(message);
                throw new Exception(message);
            }

            return audioTracksFilenames;
        }
        /// <summary>
        /// Walks consecutive pairs of source frames, asks TimingGen for the interpolation points of
        /// each pair and writes the frames generated by optical flow as numbered JPEGs.
        /// </summary>
        private void GenerateOutputFrames(string workDir,
                                          List<uint> listSceneChangeFirstFrames,
                                          List<FrameMotionVectorInfo> listMotionVectorInfo,
                                          double srcFrameRate,
                                          double tgtFrameRate, LoggerMod logger,
                                          double startProgPct, double endProgPct)
        {
            bool showInfoOnFrames = false;  //default setting
            bool debug = false;
            TimingGen timingGen = new TimingGen(srcFrameRate, tgtFrameRate, logger);
            int outFrameCount = 0;
            SceneChangeFrameMng sceneChangeFrameMng = new SceneChangeFrameMng(listSceneChangeFirstFrames);
            // ToList captures only the extracted frames, so the newframes files written later in
            // the loop are never enumerated.
            List<string> allFrames = Directory.EnumerateFiles(workDir, "*.jpg")
                        .OrderBy(filename => filename)
                        .ToList();
            int count = allFrames.Count();
            // Interpolation needs at least one pair of frames.
            if (count < 2)
            {
                string message = "Error - not enough frames in the source";
                _reporters.errorReporter.SetErrorMessage(message);
                throw new Exception(message);
            }

            int firstImgTotalFrames = count;
            OpticalFlow of = new OpticalFlow(logger);
            // The first frame primes the optical flow sequence; each loop step adds one image,
            // which forms a pair with the previous one.
            Mat src = Cv2.ImRead(allFrames[0], ImreadModes.Color);
            of.InitVideoSequence(src);
            TaskUtils.DeleteImg(allFrames[0]);
            for (int imgIdx = 1; imgIdx < allFrames.Count(); imgIdx++)
            {
                // Progress is updated every 100 frames: for example, frame 500 of 1000 in a 20–80
                // band gives 50%, which maps to 50.
                if ((imgIdx % 100) == 0)
                {
                    double totalPct = 100.0 * imgIdx / firstImgTotalFrames;
                    double ctnPct = startProgPct + (endProgPct - startProgPct) * totalPct / 100.0;
                    _reporters.progReporter.SetProgressPct(ctnPct);
                }

                Mat src2 = Cv2.ImRead(allFrames[imgIdx], ImreadModes.Color);
                // Each source JPEG is deleted as soon as it is loaded, so the disk holds roughly
                // one copy of the frames at a time.
                TaskUtils.DeleteImg(allFrames[imgIdx]);
                of.AddNextVideoSequenceImage(src2);
                // Timing is requested for every pair, even ones overridden below, which keeps
                // TimingGen stepping in sync with imgIdx.
                List<float> currentFramesInterpTiming = timingGen.GetTimingsForNextFramePair();
                // imgIdx is the position in the sorted frame list, which SceneChangeFrameMng
                // compares against the first frames of scenes.
                bool isSceneChangeFrame = sceneChangeFrameMng.IsSceneChangeFrame(imgIdx, logger);
                bool isStaticFrame = false;
                if (isSceneChangeFrame)
                {
                    //force the code to display the first frame only and ignore the rest of the frame rate conversion frames.
                    for (int i = 0; i < currentFramesInterpTiming.Count(); i++)
                    {
                        currentFramesInterpTiming[i] = 0;
                    }
                }
                else if (imgIdx < listMotionVectorInfo.Count())
                {
                    isStaticFrame = listMotionVectorInfo[imgIdx].IsStatic();
                    if (isStaticFrame)
                    {
                        //force the code to display the first frame only and ignore the rest of the frame rate conversion frames.
                        for (int i = 0; i < currentFramesInterpTiming.Count(); i++)
                        {
                            currentFramesInterpTiming[i] = 0;
                        }
                    }
                }

                // Either the local default or PrintInfoOnFrames enables the on-frame overlay.
                List<OpenCvSharp.Mat> generatedFrames = of.GenerateFrames(currentFramesInterpTiming, showInfoOnFrames || _printInfoOnFrames);

                if (isSceneChangeFrame && debug)
                {
                    for (int i = 0; i < generatedFrames.Count(); i++)
                    {
                        Cv2.PutText(generatedFrames[i], "IS KEYFRAME", new OpenCvSharp.Point(20, 50), HersheyFonts.HersheyDuplex, 3, Scalar.Red, 1, LineTypes.Link8);
                    }
                }
                else if (isStaticFrame && debug)
                {
                    for (int i = 0; i < generatedFrames.Count(); i++)
                    {
                        Cv2.PutText(generatedFrames[i], "IS STATIC", new OpenCvSharp.Point(20, 50), HersheyFonts.HersheyDuplex, 3, Scalar.Red, 1, LineTypes.Link8);
                    }
                }

                for (int i = 0; i < generatedFrames.Count(); i++)
                {
                    // The five-digit zero padding keeps the output names in frame order for the
                    // encoder.
                    string s = outFrameCount.ToString().PadLeft(5, '0');
                    Cv2.ImWrite(Path.Combine(workDir, "newframes" + s + ".jpg"), generatedFrames[i]);
                    outFrameCount++;

                    //image memory release
                    generatedFrames[i].Dispose();
                }
            }
        }
    }
}
