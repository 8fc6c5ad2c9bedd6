/*
 * Stand-in for Renvilia.VisualStudio.Features: a licence feature declaration, a plain holder of
 * what it is given. It checks nothing.
 */
namespace Renvilia.VisualStudio.Features
{
    public enum LicenseFeatureLevel
    {
        None,
        Elite,
    }

    public sealed class PhpFeature
    {
        public PhpFeature(string name, string url, LicenseFeatureLevel featureLevel = LicenseFeatureLevel.None)
        {
            Name = name;
            Url = url;
            FeatureLevel = featureLevel;
        }

        public string Name { get; }
        public string Url { get; }
        public LicenseFeatureLevel FeatureLevel { get; }
    }
}
