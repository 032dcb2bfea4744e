using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

public class DisableSystemUI : MonoBehaviour
{
	#if !UNITY_EDITOR && UNITY_ANDROID
	[DllImport ("DisableSystemUI-lib", EntryPoint = "DisableNavUI")]
	private static extern void DisableNavUINative ();
	# endif
	
	public static void DisableNavUI()
	{
		#if !UNITY_EDITOR && UNITY_ANDROID
		if (Application.platform == RuntimePlatform.Android) DisableNavUINative();
		#endif
	}
}

public class Environment : MonoBehaviour
{
	public AudioClip music;
	public Transform[] treePosition;
	public Transform[] tree4_Position;
	public Transform[] tree8_Position;
	public Transform[] gradient;
	public GameObject ripPrefab;
	public GameObject shadowTimberPrefab;
	private List<TreeManager> treeManager;
	protected GameEngine gameEngine;
	protected int treeSeed;
	public Transform groundTiles;
	
	public float[] treeScreenPosition;
	public float singleTreeScreenPositionTreePosition;

	protected int playerCount = 1;
	private bool raisedForEight = false;

	public int PlayerCount
	{
		get
		{
			return playerCount;
		}
	}
	
	public bool isMultiplayer
	{
		get
		{
			return playerCount > 1;
		}
	}

	void Awake()
	{
		treeManager = new List<TreeManager>();
	}

	public void initEnvironment(GameEngine gameEngine, int treeSeed, int playerCount = 1)
	{
		this.gameEngine = gameEngine;
		this.playerCount = playerCount;
		this.treeSeed = treeSeed;
		
		treeScreenPosition = new float[2];
		treeScreenPosition[0] = Camera.main.WorldToScreenPoint(treePosition[0].position).x;
		treeScreenPosition[1] = Camera.main.WorldToScreenPoint(treePosition[1].position).x;
		
		singleTreeScreenPositionTreePosition = Camera.main.WorldToScreenPoint(Vector3.zero).x;
		
		clearEnvironment();

		if(treeManager.Count < playerCount)
		{
			//instantiate tree
			for(int i = treeManager.Count; i < playerCount; i++)
			{
				InstantiateTree(i);
			}
		}
		else if(treeManager.Count > playerCount)
		{
			//destroy tree
			int count = treeManager.Count-1;
			for(int i = count; i >= playerCount; i--)
			{
				treeManager[i].SelfDestroy();
				treeManager.RemoveAt(treeManager.Count-1);
			}
		}

		for(int i = 0; i < treeManager.Count; i++)
		{
			treeManager[i].Initialize(this,i,treeSeed);
		}

		GameEngine.Instance.InitializeExtraTrees();

		if((playerCount == 8) != raisedForEight)
		{
			raisedForEight = !raisedForEight;
			float lift = raisedForEight ? 2.5f : -2.5f;
			Vector3 pos;
			pos = groundTiles.localPosition;
			pos.y += lift;
			groundTiles.localPosition = pos;

			for(int i = 0; i < gradient.Length; i++)
			{
				pos = gradient[i].localPosition;
				pos.y += lift;
				gradient[i].localPosition = pos;
			}
		}
	}

	void InstantiateTree(int id)
	{
		GameObject usedTree = (GameObject)Instantiate(gameEngine.treePrefab,Vector3.zero,Quaternion.identity);
		usedTree.transform.parent = transform;
		if(PlayerCount == 8)
		{
			usedTree.transform.localPosition = tree8_Position[id].localPosition;
			usedTree.transform.localScale = tree8_Position[id].localScale;
		}
		else if(playerCount == 4)
		{
			usedTree.transform.localPosition = tree4_Position[id].localPosition;
			usedTree.transform.localScale = tree4_Position[id].localScale;
		}
		else if(playerCount == 2)
		{
			usedTree.transform.localPosition = treePosition[id].localPosition;
			usedTree.transform.localScale = treePosition[id].localScale;
		}
		else
		{
			usedTree.transform.localPosition = Vector3.zero;
			usedTree.transform.localScale = Vector3.one;
		}

		treeManager.Add(usedTree.GetComponent<TreeManager>());
	}

	public void SelfDestroy()
	{
		clearEnvironment();
		if(treeManager != null)
		{
			for(int i = 0; i < treeManager.Count; i++)
			{
				treeManager[i].DestroyLumberJack();
			}
		}
		Destroy(gameObject);
	}

	public void hideAllTimbers()
	{
		for(int i = 0; i < treeManager.Count; i++)
		{
			treeManager[i].hideCurrentTimber();
		}
	}
	
	public void hideTimber(int id = 0)
	{
		if(id < treeManager.Count)
		{
			treeManager[id].hideCurrentTimber();
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[hideTimber] Index out of range!");
		}
	}
	
	public void clearEnvironment()
	{
		if(treeManager == null) return;
			
		for(int i = 0; i < treeManager.Count; i++)
		{
			treeManager[i].clear();
		}
	}
	
	public void setLumberJack(Lumberjack lmp,bool colliderActive,int id = 0)
	{
		if(id < treeManager.Count)
		{
			treeManager[id].setLumberJack(lmp,colliderActive);
			treeManager[id].isLocalPlayer = (id == 0);
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[setLumberJack] Index out of range!");
		}
	}

	public void setLumberJackInFront(Lumberjack lmp,bool colliderActive,int id = 0)
	{
		if(id < treeManager.Count)
		{
			treeManager[id].setLumberJackInFront(lmp,colliderActive);
			treeManager[id].isLocalPlayer = (id == 0);
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[setLumberJack] Index out of range!");
		}
	}
	
	public void setTimberPlaying(int id = 0)
	{
		if(id < treeManager.Count)
		{
			treeManager[id].setTimberPlaying();
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[setTimberPlaying] Index out of range!");
		}
	}
	
	public void setTimberTexture(Texture text,int id = 0)
	{
		if(id < treeManager.Count)
		{
			treeManager[id].setTimberTexture(text);
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[setTimberTexture] Index out of range!");
		}
	}

	public void killLumberjackByPoints()
	{		
		if(treeManager[0] != null)
			treeManager[0].killLumberjackByPoints(TimbermanDeadType.ByPoints);
	}

	public void HandleLumberjackDieByPoints(int id = 0)
	{
		if(id < treeManager.Count)
		{
			treeManager[id].lumberJack.handleDie(TimbermanDeadType.ByPoints);
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[killLumberjack] Index out of range!");
		}
	}
	
	public void handleTreeHited(bool left,int strength, int id = 0)
	{
		if(id < treeManager.Count)
		{
			treeManager[id].handleTreeHited(left, strength);
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[handleTreeHited] Index out of range!");
		}
	}

	public void updateLumberJack(int id,PlayerUpdateMessage msg)
	{
		if(id < treeManager.Count)
		{
			treeManager[id].updateLumberJack(msg);
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[updateLumberJack] Index out of range!");
		}
	}
	public void updateLumberJackDied(int id, PlayerDiedMessage msg)
	{
		if(id < treeManager.Count)
		{
			treeManager[id].updateLumberJackDied(msg);
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[updateLumberJack] Index out of range!");
		}
	}

	public TreeManager getTreeManager(int id)
	{
		if(id < treeManager.Count)
		{
			return treeManager[id];
		}
		return null;
	}
	
	public void setInptAllowed(PlayerId playerId,bool state)
	{
		int id = (int)playerId;
		if(id < treeManager.Count)
		{
			if(Platform.Current.AllowDebug) Debug.Log("setInptAllowed: "+id);
			treeManager[id].InputAllowed = state;
		}
		else
		{
			if(Platform.Current.AllowDebug) Debug.Log("[setInptAllowed] Index out of range!");
		}
	}

	public void HandleInput()
	{
		if(gameEngine.mode == GameMode.NetworkMultiplayer)
		{
			treeManager[0].CheckSticks();
			treeManager[0].HandleInput();
		}
		else
		{
			for(int i = 0; i < treeManager.Count; i++)
			{
				treeManager[i].CheckSticks();
				treeManager[i].HandleInput();
			}
		}
	}

}
