using System.Linq;

namespace DVDTamer.Core.Naming;

/// <summary>Where a static label came from.</summary>
public enum LabelOrigin { Scout, Screen }
