/*
 * Stands for the invalid animation type: it adds no configuration, and its render draws nothing,
 * leaving the frame as it was.
 */
namespace ELM.Model.Media.Anim
{
    public class InvalidAnimation : Animation
    {
        public AnimationMediaSource.EAnimation Type { get { return AnimationMediaSource.EAnimation.invalid; } }
        public string PrettyName { get { return "Seizure"; } }

        public void initConfiguration(Configuration config)
        {
        }

        public void render(double pos, int t, AnimationMediaSource.Settings s)
        {
        }
    }
}
