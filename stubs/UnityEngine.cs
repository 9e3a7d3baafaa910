/*
 * Plain stand-in for the Unity engine, which is not rebuilt here: just the objects, components and
 * messages that the plug-in, the game stand-in and the example host use. AddComponent calls the
 * component's Awake and Destroy its OnDestroy, as the engine does; a destroyed object tests false.
 * There is no scene tree: a GameObject holds its own components and no children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj._destroyed;

        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            obj._destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                SendMessage(component, "OnDestroy");
            }
        }

        /// <summary>
        /// Calls the component's own method of that name, public or private, if it has one.
        /// </summary>
        internal static void SendMessage(Component component, string methodName)
        {
            component.GetType()
                .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(component, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The stand-in has no inactive objects.
        /// </summary>
        public bool activeSelf => true;
        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponent<T>();
    }

    public sealed class Transform
    {
        public Vector3 position { get; set; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
