namespace TelvoVan.VaCodeInspections.PWServer {
  enum QueueStage : int {
    /// <summary>
    /// Values are explicit integers from 0 to 8.
    /// </summary>
    Stage0 = 0,
    Stage1 = 1,
    Stage2 = 2,
    Stage3 = 3,
    Stage4 = 4,
    Stage5 = 5,
    Stage6 = 6,
    Stage7 = 7,
    Stage8 = 8,
  }
}
