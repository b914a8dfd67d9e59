/*
 * Bundles four string-keyed dictionaries about gene segments: feature positions by GeneFeatures,
 * completeness flags per NucleicAcidEnd, an integer level and a parent name. The constructor
 * stores the caller's dictionary references, so the struct and caller share the same instances.
 */
using System.Collections.Generic;
using MMLib3;

namespace ARPPLib
{
    public struct GeneSegmentInfo
    {

        public Dictionary<string, Dictionary<GeneFeatures, int>> FeaturesList;

        public Dictionary<string, Dictionary<NucleicAcidEnd, bool>> CompletenessList;

        public Dictionary<string, int> LevelsList;

        public Dictionary<string, string> ParentList;


        public GeneSegmentInfo(Dictionary<string, Dictionary<GeneFeatures, int>> _featuresList, Dictionary<string, Dictionary<NucleicAcidEnd, bool>> _completenessList, Dictionary<string, int> _levels, Dictionary<string, string> _parentList)
        {
            FeaturesList = _featuresList;
            CompletenessList = _completenessList;
            LevelsList = _levels;
            ParentList = _parentList;
        }
    }
}
