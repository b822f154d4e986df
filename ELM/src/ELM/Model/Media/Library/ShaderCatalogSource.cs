using ELM.Model.Media.GLSL;
using System;
using System.Collections.Generic;

namespace ELM.Model.Media.Library {

    /// <summary>
    /// A shader's catalog-relevant metadata, decoupled from GLSLSource so the catalog
    /// builder can be driven without loading the shader singleton.
    /// </summary>
    public sealed class ShaderCatalogInfo {
        public string FileName { get; init; }
        /// <summary>
        /// Categories, credit and description default to empty, so a partly filled instance still
        /// builds a corpus.
        /// </summary>
        public string[] Categories { get; init; } = Array.Empty<string>();
        public string Credit { get; init; } = "";
        public string Description { get; init; } = "";
        public bool IsCustom { get; init; }
        public bool IsVolumetric { get; init; }
    }

    /// <summary>Enumerates the shaders the catalog is built from.</summary>
    public interface IShaderCatalogSource {
        IReadOnlyList<ShaderCatalogInfo> shaders();
    }

    /// <summary>The real source: the built-in shaders and the shader folder, as <see cref="GLSLMediaSource"/> lists them.</summary>
    public sealed class BuiltInShaderCatalogSource : IShaderCatalogSource {
        public IReadOnlyList<ShaderCatalogInfo> shaders() {
            // The built-in shaders and the files of the shader folder, read again on each call.
            var list = new List<ShaderCatalogInfo>();
            foreach (var name in GLSLMediaSource.enumerateBuiltInShaders()) {
                list.Add(new ShaderCatalogInfo {
                    FileName = name,
                    Categories = GLSLMediaSource.categoriesForShader(name) ?? Array.Empty<string>(),
                    Credit = GLSLMediaSource.creditForShader(name) ?? "",
                    Description = GLSLMediaSource.descriptionForShader(name) ?? "",
                    IsCustom = !BuiltInShaders.Contains(name),
                    IsVolumetric = GLSLMediaSource.shaderIsVolume(name),
                });
            }
            return list;
        }
    }
}
