// Stand-in for BepInEx's chainloader (not the real BepInEx): the host's side loads a plug-in with LoadPlugin.
using System;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static GameObject s_managerObject;

    public static GameObject ManagerObject
    {
        get
        {
            if (s_managerObject == null)
            {
                s_managerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(s_managerObject);
            }
            return s_managerObject;
        }
    }

    // Adding the component to the (active) manager object runs the plug-in's Awake.
    public static BaseUnityPlugin LoadPlugin(Type pluginType)
    {
        return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
    }
}
