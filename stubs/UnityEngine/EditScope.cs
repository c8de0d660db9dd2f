// Stand-in for the editor's editing state (not Unity's API): while an EditScope is open, new GameObjects
// are assets (in no scene, never awake); on Dispose everything made inside it is destroyed. And Unity's ShaderUtil.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public sealed class EditScope : IDisposable
    {
        readonly List<Object> m_created = new List<Object>();
        IDisposable m_assets;

        public EditScope()
        {
            m_assets = Object.AssetScope();
            Object.s_editScopes.Add(m_created);
        }

        public void Dispose()
        {
            if (m_assets == null) return;
            m_assets.Dispose();
            m_assets = null;
            Object.s_editScopes.Remove(m_created);
            foreach (Object o in m_created) Object.DestroyImmediate(o, true);
        }
    }

    public static class ShaderUtil
    {
        // Only the name is kept, from the source's `Shader "Name" {`.
        public static Shader CreateShaderAsset(string source)
        {
            var m = System.Text.RegularExpressions.Regex.Match(source ?? "", "Shader\\s*\"([^\"]*)\"");
            return new Shader(m.Success ? m.Groups[1].Value : "");
        }
    }
}
