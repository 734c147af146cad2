/*
 * Describes a navigation route as a list of segments, each tagged walk, escalator or elevator with
 * direction, plus its length and endpoints.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NormeVan
{
    public enum NavigatePathSegmentType
    {
        walk,//走，跨楼层
        escalatorUp,//扶梯上楼
        escalatorDown,//扶梯下楼
        elevatorUp,//电梯上楼
        elevatorDown,//电梯下楼
    }

    public class NavigatePathData
    {
        /// <summary>
        /// Starts empty rather than null, so callers can add segments straight away.
        /// </summary>
        public List<NavigatePathSegment> segments = new List<NavigatePathSegment>();
    }

    public class NavigatePathSegment
    {
        public NavigatePathSegmentType type;//类型
        public float distance;//距离长度
        public bool isNavMeshLink = false;//是否自动寻路导航线
        public Vector3 startPoint;//路径起始点
        public Vector3 endPoint;//路径终点
        public GameObject startPointObject;
        public GameObject endPointObject;
    }
}
