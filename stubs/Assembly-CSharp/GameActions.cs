// Stand-in for the game (Assembly-CSharp): what the game's player does in a level (hurt by the hazard, reaching the checkpoint, picking up and putting down the item, falling into the level exit, moving a chess piece), each through the game method the game calls at that moment; the example host's `game` command runs one.
using System;
using Unity.Mathematics;
using UnityEngine;

public static class GameActions
{
    public static void Run(string argument)
    {
        string[] words = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        NewMovement player = NewMovement.Instance;
        switch (words.Length > 0 ? words[0] : string.Empty)
        {
            case "hurt":
                player.GetHurt(int.Parse(words[1]), true, 1f, false, false, 0f, false);
                break;
            case "checkpoint":
                UnityEngine.Object.FindObjectOfType<CheckPoint>().ActivateCheckPoint();
                break;
            case "pickup":
                UnityEngine.Object.FindObjectOfType<ItemIdentifier>().PickUp();
                break;
            case "putdown":
                UnityEngine.Object.FindObjectOfType<ItemIdentifier>().PutDown();
                break;
            case "exit":
                FinalPit pit = UnityEngine.Object.FindObjectOfType<FinalPit>();
                player.transform.position = pit.transform.position;
                pit.OnTriggerEnter(player.playerCollider);
                break;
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
