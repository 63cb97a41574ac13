/*
 * Eight stages valued 0 to 7; unlike QueueStage, 1 is One and AllButOne is absent.
 */
namespace TelvoVan.VaCodeInspections.PWServer {
  enum WorkerStage {
    All = 0,
    One = 1,
    Half = 2,
    Third = 3,
    Quarter = 4,
    TwoThirds = 5,
    ThreeQuarters = 6,
    Custom = 7,
  }
}
