#!/usr/bin/env python3
"""Stand-in for After Effects' AfterFX.com, for running the worker where After Effects cannot run.

  AfterFX.com -noui -r <wrapper.jsx>

It reads the context path (VFXR_CONTEXT_PATH) and the script path ($.evalFile) from the wrapper the
worker generates, and does in stand-in form what the preview build script does in After Effects:
reads the template stand-in project (JSON, see stubs/aerender), finds the template comp, counts the
rendered frames in serverOutputDir, writes tempAep as a stand-in project whose render queue holds
movOut and mp4Out, and writes the result file. Without the script it exits 1 and writes no result.
"""
import glob
import json
import os
import re
import sys


def main():
    argv = sys.argv[1:]
    if "-r" not in argv or argv.index("-r") + 1 >= len(argv):
        print("usage: AfterFX.com -noui -r <script.jsx>")
        return 2
    with open(argv[argv.index("-r") + 1], encoding="utf-8") as f:
        wrapper = f.read()
    context_path = json.loads(re.search(r"VFXR_CONTEXT_PATH\s*=\s*(\".*?(?<!\\)\")", wrapper).group(1))
    script_path = json.loads(re.search(r"\$\.evalFile\((\".*?(?<!\\)\")\)", wrapper).group(1))
    if not os.path.isfile(script_path):
        print("Unable to run script: file not found: " + script_path)
        return 1
    with open(context_path, encoding="utf-8") as f:
        ctx = json.load(f)

    result = {"ok": False, "error": None, "warnings": [], "tempAep": None,
              "frameCount": None, "width": None, "height": None}
    try:
        with open(ctx["templateAepLocal"], encoding="utf-8") as f:
            project = json.load(f)
        comps = project.get("comps", {})
        comp = comps.get(ctx["templateComp"])
        if comp is None:
            raise ValueError("Template comp not found: " + str(ctx["templateComp"]))
        frames = sorted(glob.glob(os.path.join(ctx["serverOutputDir"], "*.exr")))
        if not frames:
            raise ValueError("No EXR frames in " + ctx["serverOutputDir"])
        for key, label in (("lutComp", "LUT"), ("overlayComp", "Overlay")):
            if ctx.get(key) and ctx[key] not in comps:
                result["warnings"].append(f"{label} comp not found: {ctx[key]}")
        preview = dict(comp, fps=ctx["fps"], startFrame=ctx["frameStart"], frameCount=len(frames))
        temp = {"comps": {ctx["templateComp"]: preview},
                "renderQueue": [
                    {"comp": ctx["templateComp"], "output": ctx["movOut"], "template": ctx["movTemplate"]},
                    {"comp": ctx["templateComp"], "output": ctx["mp4Out"], "template": ctx["mp4Template"]}]}
        for out in (ctx["movOut"], ctx["mp4Out"], ctx["tempAep"]):
            os.makedirs(os.path.dirname(os.path.abspath(out)), exist_ok=True)
        with open(ctx["tempAep"], "w", encoding="utf-8") as f:
            json.dump(temp, f, indent=2)
        result.update(ok=True, tempAep=ctx["tempAep"], frameCount=len(frames),
                      width=comp.get("width"), height=comp.get("height"))
    except (OSError, ValueError, KeyError) as e:
        result["error"] = str(e)
    with open(ctx["resultFile"], "w", encoding="utf-8") as f:
        json.dump(result, f)
    return 0


if __name__ == "__main__":
    sys.exit(main())
