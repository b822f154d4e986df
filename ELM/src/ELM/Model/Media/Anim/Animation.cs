/*
 * Contract for one animation kind: its type, display name, configuration setup and per-frame
 * rendering.
 */
namespace ELM.Model.Media.Anim
{
    public interface Animation
    {
        AnimationMediaSource.EAnimation Type { get; }
        string PrettyName { get; }
        void initConfiguration(Configuration config);
        void render(double pos, int t, AnimationMediaSource.Settings s);
    }
}
