/*
 * Tags a networked object with an environment name and keeps each enabled instance in a static
 * set, which the boss environment override scans for the nearest marker.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalriFen;
public sealed class BossEnvironmentMarker : MonoBehaviour
{
    public const float Radius = 200f;
    public string EnvironmentName;
    ZNetView view;
    internal static readonly HashSet<BossEnvironmentMarker> Active = new HashSet<BossEnvironmentMarker>();

    /// <summary>
    /// A marker counts only while its network view exists and is valid.
    /// </summary>
    internal bool Live => view != null && view.IsValid();
    void Awake() => view = GetComponent<ZNetView>();
    void OnEnable() => Active.Add(this);
    void OnDisable() => Active.Remove(this);
    void OnDestroy() => Active.Remove(this);
}
