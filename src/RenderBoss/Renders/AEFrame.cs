/*
 * Describes one rendered frame by its queue item, output, path and number.
 */
namespace RenderBoss.Renders {
    public class AEFrame {
        public AERenderQueueItem rqi;
        public AERenderOutput output;

        public string filepath;
        public long number = -1;
    }
}
