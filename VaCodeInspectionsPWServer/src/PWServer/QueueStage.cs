/*
 * Nine stages valued 0 to 8, from All to AllButOne.
 */
namespace TelvoVan.VaCodeInspections.PWServer {
  enum QueueStage : int {
    All = 0,
    Zero = 1,
    Half = 2,
    Third = 3,
    Quarter = 4,
    TwoThirds = 5,
    ThreeQuarters = 6,
    Custom = 7,
    AllButOne = 8,
  }
}
