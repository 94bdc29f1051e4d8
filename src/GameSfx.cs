/// <summary>
/// Named sound effects the game can play, from taps and picks to win and fail cues.
/// </summary>
public enum GameSfx { Tap, Pick, Drop, Clear, Coin, Win, Fail, Error, Buy, Spin }
