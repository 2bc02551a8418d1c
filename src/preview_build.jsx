// VFXReview preview build script. Ships with the worker; run by AfterFX.com -noui -r through the
// wrapper PreviewStage generates, which defines VFXR_CONTEXT_PATH before evaluating this file.
// It reads the context file, builds the preview comp from the template project, queues the MOV and
// MP4 renders, saves the temp project and writes the result file (PreviewBuildResult).
(function () {
    var result = { ok: false, error: null, warnings: [], tempAep: null, frameCount: null, width: null, height: null };
    var ctx = null;

    function readText(path) {
        var f = new File(path);
        f.encoding = "UTF-8";
        if (!f.open("r")) throw new Error("Cannot read " + path);
        var text = f.read();
        f.close();
        return text;
    }

    function writeText(path, text) {
        var f = new File(path);
        f.encoding = "UTF-8";
        if (!f.open("w")) throw new Error("Cannot write " + path);
        f.write(text);
        f.close();
    }

    // ExtendScript has no JSON object: a small serializer for the flat result.
    function toJson(v) {
        if (v === null || v === undefined) return "null";
        if (typeof v === "number" || typeof v === "boolean") return String(v);
        if (v instanceof Array) {
            var parts = [];
            for (var i = 0; i < v.length; i++) parts.push(toJson(v[i]));
            return "[" + parts.join(",") + "]";
        }
        if (typeof v === "object") {
            var fields = [];
            for (var k in v) if (v.hasOwnProperty(k)) fields.push(toJson(k) + ":" + toJson(v[k]));
            return "{" + fields.join(",") + "}";
        }
        return "\"" + String(v).replace(/\\/g, "\\\\").replace(/"/g, "\\\"").replace(/\r/g, "\\r").replace(/\n/g, "\\n") + "\"";
    }

    function findComp(name) {
        for (var i = 1; i <= app.project.numItems; i++) {
            var item = app.project.item(i);
            if (item instanceof CompItem && item.name === name) return item;
        }
        return null;
    }

    function addComp(comp, name, label) {
        if (!name) return;
        var c = findComp(name);
        if (c) comp.layers.add(c).moveToBeginning();
        else result.warnings.push(label + " comp not found: " + name);
    }

    // Sets the text of the layer named prop in any comp of the project (the slate fields).
    function setSlateText(prop, value) {
        if (!prop || value === undefined || value === null) return;
        for (var i = 1; i <= app.project.numItems; i++) {
            var item = app.project.item(i);
            if (!(item instanceof CompItem)) continue;
            for (var l = 1; l <= item.numLayers; l++) {
                var layer = item.layer(l);
                if (layer.name === prop && layer instanceof TextLayer) {
                    layer.property("Source Text").setValue(String(value));
                    return;
                }
            }
        }
        result.warnings.push("Slate field not found: " + prop);
    }

    function queue(comp, template, path) {
        new Folder(new File(path).path).create();
        var rq = app.project.renderQueue.items.add(comp);
        var om = rq.outputModule(1);
        om.applyTemplate(template);
        om.file = new File(path);
    }

    try {
        ctx = eval("(" + readText(VFXR_CONTEXT_PATH) + ")");
        app.beginSuppressDialogs();
        app.open(new File(ctx.templateAepLocal));

        var comp = findComp(ctx.templateComp);
        if (!comp) throw new Error("Template comp not found: " + ctx.templateComp);

        var frames = new Folder(ctx.serverOutputDir).getFiles("*.exr");
        if (frames.length === 0) throw new Error("No EXR frames in " + ctx.serverOutputDir);
        frames.sort();
        var io = new ImportOptions(frames[0]);
        io.sequence = true;
        io.forceAlphabetical = true;
        var footage = app.project.importFile(io);
        footage.mainSource.conformFrameRate = ctx.fps;

        comp.frameRate = ctx.fps;
        comp.displayStartFrame = ctx.frameStart;
        comp.duration = frames.length / ctx.fps;
        comp.layers.add(footage).moveToEnd();

        addComp(comp, ctx.lutComp, "LUT");
        addComp(comp, ctx.overlayComp, "Overlay");
        if (ctx.slate) {
            setSlateText(ctx.slateScopeProp, ctx.slate.scope);
            setSlateText(ctx.slateSubmissionProp, ctx.slate.submission);
        }

        queue(comp, ctx.movTemplate, ctx.movOut);
        queue(comp, ctx.mp4Template, ctx.mp4Out);
        app.project.save(new File(ctx.tempAep));

        result.ok = true;
        result.tempAep = ctx.tempAep;
        result.frameCount = frames.length;
        result.width = comp.width;
        result.height = comp.height;
    } catch (e) {
        result.ok = false;
        result.error = e.toString();
    }

    if (ctx && ctx.resultFile) writeText(ctx.resultFile, toJson(result));
    app.endSuppressDialogs(false);
    app.quit();
})();
