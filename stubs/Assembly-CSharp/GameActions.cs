// Stand-in for the game (Assembly-CSharp): what a player does in the game, run by the example host's `game` command.
using System;
using Unity.Mathematics;

public static class GameActions
{
    public static void Run(string argument)
    {
        string[] words = argument.Split(' ');
        switch (words[0])
        {
            case "chess":
                // A piece dropped on a square: the board's move with visuals, when that square is one of the piece's moves.
                ChessManager board = MonoSingleton<ChessManager>.Instance;
                ChessManager.MoveData move = null;
                if (board != null && words.Length == 3)
                {
                    board.GetLegalMoves(Square(words[1]));
                    move = board.legalMoves.Find(candidate => candidate.EndPosition.Equals(Square(words[2])));
                }
                if (move != null) board.MakeMove(move, true);
                else Console.WriteLine("[Host] No chess move: " + argument);
                break;
            default:
                Console.WriteLine("[Host] Unknown game action: " + argument);
                break;
        }
    }

    private static int2 Square(string name)
    {
        return new int2(name[0] - 'a', name[1] - '1');
    }
}
