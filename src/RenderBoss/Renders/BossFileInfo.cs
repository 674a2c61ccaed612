/*
 * Holds the settings and details of one render job as plain properties: source and target machines
 * and OS, the AE executable and version, project paths, counts, output hash, and flags for
 * overwriting, splitting, notifications and stopping on missing items. The only logic is in
 * aeExeInUse, which uses an executable override or falls back to aeExe. The int
 * finalVideoProcessing takes its values from the nested FinalVideoProcessing constants.
 */
using System.Collections.Generic;

namespace RenderBoss.Renders {
    public class BossFileInfo {
        public string scriptVersion {
            get;
            set;
        } = string.Empty;

        public string sourceMachine {
            get;
            set;
        } = string.Empty;

        public string targetMachine {
            get;
            set;
        } = string.Empty;

        /// <summary>
        /// Override for aeExe; null, empty or whitespace means no override is set.
        /// </summary>
        private string _exeInUse;
        public string aeExe {
            get;
            set;
        }
        /// <summary>
        /// Returns the override when it has any non-whitespace text, otherwise aeExe. For example,
        /// after setting it to "  " the getter gives aeExe again, and setting null clears the
        /// override.
        /// </summary>
        internal string aeExeInUse {
            get {
                if(string.IsNullOrWhiteSpace(_exeInUse))
                    return aeExe;

                return _exeInUse;
            }
            set { _exeInUse = value; }
        }

        public string name {
            get;
            set;
        }

        public string aeVersion {
            get;
            set;
        }

        public string sourceOs {
            get;
            set;
        }

        public string targetOs {
            get;
            set;
        }

        public string generatedBy {
            get;
            set;
        }

        public string aepFilepath {
            get;
            set;
        }

        public string originalAepUri {
            get;
            set;
        }

        public double aeMemoryUse {
            get;
            set;
        }

        public AEEffect[] effectsUsed {
            get;
            set;
        }

        public string aepSourceFolder {
            get;
            set;
        } = string.Empty;

        public string aepMachineFolder {
            get;
            set;
        } = string.Empty;

        public bool forceOverwriteOfFrames {
            get;
            set;
        }

        public bool rqisAreSplitIntoDifferentJobs {
            get;
            set;
        }

        public bool multimachinifyOnRender {
            get;
            set;
        }

        public bool videoOnly {
            get;
            set;
        }

        public bool includeTargetMachineNetwork {
            get;
            set;
        }

        public string tempFramesTemplate {
            get;
            set;
        } = "Multi-Machine Sequence";

        public long aepFileSize;
        public long totalFrames;
        public int outputCount;

        /// <summary>
        /// Holds one of the FinalVideoProcessing constants. As an int field it starts at 0, which
        /// is RestartRenderManuallyWhenNeeded. Nothing here checks that a set value is one of the
        /// three.
        /// </summary>
        public int finalVideoProcessing;

        /// <summary>
        /// The values of finalVideoProcessing: how the final videos are made once the frames are done.
        /// </summary>
        public static class FinalVideoProcessing {
            public const int RestartRenderManuallyWhenNeeded = 0;
            public const int RenderEngineThenPutInAmeBackground = 1;
            public const int LetReRendererUsePriorQueuedInAME = 2;
        }

        /// <summary>
        /// Left null until assigned, since it has no initializer.
        /// </summary>
        public List<AERenderQueueItem> renderQueueItems;
        public string outputHash {
            get;
            set;
        } = string.Empty;

        public string sourceAepFilepath {
            get;
            set;
        } = string.Empty;

        public string sourceAepUri {
            get;
            set;
        } = string.Empty;


        /// <summary>
        /// The stop and notify flags start true, unlike the other bool properties here, which start
        /// false.
        /// </summary>
        public bool stopOnMissingEffects {
            get;
            set;
        } = true;
        public bool stopOnMissingFootage {
            get;
            set;
        } = true;
        public bool stopOnMissingFonts {
            get;
            set;
        } = true;
        public bool notifyRenderDone {
            get;
            set;
        } = true;
        public bool notifyErrors {
            get;
            set;
        } = true;
    }
}
