/*
 * Spawns the game prefab once; if a Game instance exists it only removes itself.
 */
using UnityEngine;

public class Kickstarter : MonoBehaviour
{
    public GameObject game = null;
    private void Awake()
	{
        if (Game.i)
        {
            Destroy(gameObject);
            return;
        }
        
        Instantiate(game);
        Destroy(gameObject);
    }
}
