// Stand-in for the host game's players, enemies, chat and voice chat (PlayerAvatar, PlayerHealth,
// Enemy, EnemyVision, EnemyHealth, EnemyNavMeshAgent, HurtCollider, ChatManager,
// PlayerVoiceChat), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.AI;

public class PlayerAvatar : MonoBehaviour
{
    // The local player's avatar: the first one, until it is destroyed.
    public static PlayerAvatar instance;
    public string playerName;

    private void Awake()
    {
        if (instance == null) instance = this;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void Heal(int healAmount, bool effect)
    {
        health += healAmount;
    }
}

public enum EnemyState
{
    Idle,
    Roam,
    Spawn,
    Leave,
    Chase,
    Attack,
    Stun
}

public class EnemyVision
{
    private readonly Enemy _enemy;

    internal EnemyVision(Enemy enemy)
    {
        _enemy = enemy;
    }

    // The enemy saw the player (unless culled) and goes after them.
    public void VisionTrigger(int playerViewId, PlayerAvatar player, bool culled)
    {
        if (!culled && player != null) _enemy.SetChaseTarget(player);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Idle;
    public EnemyVision Vision;
    public PlayerAvatar targetPlayer;

    private void Awake()
    {
        Vision = new EnemyVision(this);
    }

    public void SetChaseTarget(PlayerAvatar player)
    {
        targetPlayer = player;
        CurrentState = EnemyState.Chase;
    }

    private void Update()
    {
        EnemyNavMeshAgent agent = GetComponentInChildren<EnemyNavMeshAgent>();
        if (targetPlayer != null && agent != null) agent.SetDestination(targetPlayer.transform.position);
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (health <= 0) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) Death(hurtDirection);
    }

    // Removes the enemy.
    public void Death(Vector3 deathDirection)
    {
        Enemy enemy = GetComponentInParent<Enemy>();
        GameObject target = enemy != null ? enemy.gameObject : gameObject;
        if (PhotonNetwork.InRoom) PhotonNetwork.Destroy(target);
        else Destroy(target);
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 destination)
    {
        NavMeshAgent agent = GetComponent<NavMeshAgent>();
        if (agent != null) agent.SetDestination(destination);
    }
}

// Marks an attack collider.
public class HurtCollider : MonoBehaviour
{
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public readonly List<string> shownMessages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowLocalMessage(string message)
    {
        shownMessages.Add(message);
        Console.WriteLine("[Chat] " + message);
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public Recorder recorder;

    private void Awake()
    {
        instance = this;
    }
}
