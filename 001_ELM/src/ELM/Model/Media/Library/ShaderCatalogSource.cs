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

    /// <summary>The real source: the process-wide <see cref="GLSLMediaSource"/> singleton.</summary>
    public sealed class BuiltInShaderCatalogSource : IShaderCatalogSource {
        public IReadOnlyList<ShaderCatalogInfo> shaders() {
            var source = GLSLMediaSource.sharedInstance();
            // doSearch is called before reading the slots; each call to shaders() repeats this
            // work.
            source.doSearch();

            var list = new List<ShaderCatalogInfo>(GLSLMediaSource.MaxNumberOfItems);
            // Every slot up to MaxNumberOfItems is read, and empty slots are skipped, so the
            // result may be shorter than that number.
            for (var a = 0; a < GLSLMediaSource.MaxNumberOfItems; ++a) {
                var shader = source.getShader(a);
                if (shader == null) continue;
                list.Add(new ShaderCatalogInfo {
                    FileName = shader.FileName,
                    Categories = shader.Categories ?? Array.Empty<string>(),
                    Credit = shader.Credit ?? "",
                    Description = shader.Description ?? "",
                    IsCustom = shader.isCustom(),
                    IsVolumetric = shader.isVolumetric(),
                });
            }
            return list;
        }
    }
}
