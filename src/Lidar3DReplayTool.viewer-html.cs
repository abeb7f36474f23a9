/*
 * Supplies the HTML page of a browser viewer for replayed 3D lidar results, returned by one method
 * as a raw string that callers write out. The page reads scene records from a global that
 * manifest.js sets, fills a sequence list, and then, for the chosen sequence, lists only the
 * layers whose point-cloud files or trajectory exist. Choosing a layer clears the scene, fetches
 * each ASCII PLY file in turn, adds the trajectory line where the layer asks for it, frames the
 * camera and refills the metrics panel. Scripts and the three.js modules resolve relative to the
 * page, so manifest.js and the vendor folder must sit beside it.
 */
using DetourCore.Debug;
using FundamentalLib;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        /// <summary>
        /// The text is a C# raw string literal with no interpolation, so the CSS braces and the
        /// JavaScript ${...} template placeholders reach the page unchanged. Its closing quotes sit
        /// at column zero, so no leading whitespace is stripped from the page lines. Inside the
        /// page, toWorld maps a source point (x, y, z) to three.js as (x, z, -y), turning a Z-up
        /// frame into the Y-up frame three.js uses. For example, (1, 2, 3) becomes (1, 3, -2). PLY
        /// vertices and trajectory points both pass through it, so they land in one frame.
        /// </summary>
        private static string ThreeDViewerHtml()
        {
            // Each layer load increments loadToken and keeps its own copy. A load whose token is
            // no longer current adds no points once its fetch returns, skips the trajectory and
            // the view fit, and reports no error. The PLY reader takes the vertex count from the
            // 'element vertex' header line. It reads data lines with at least six fields as x y z
            // r g b, scales 0-255 colours to 0-1 and trims the buffers to the vertices written.
            // fitView uses the largest box extent, at least 1000; a 4000 x 200 x 3000 box gives
            // camera offsets 3600, 3000 and 4600, near 1 and far 1000000.
            return """
<!doctype html>
<html lang="en">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>DetourLite 3D SLAM Results</title>
  <style>
    :root {
      color-scheme: dark;
      --bg: #000000;
      --panel: #0B0C0A;
      --line: #263126;
      --text: #D6DED6;
      --muted: #8A968A;
      --signal: #00E676;
      --warn: #FFB800;
      --bad: #FF3B30;
    }
    * { box-sizing: border-box; }
    html, body { width: 100%; height: 100%; margin: 0; overflow: hidden; background: var(--bg); color: var(--text); font-family: "IBM Plex Mono", "JetBrains Mono", Consolas, monospace; font-variant-numeric: tabular-nums; }
    body { display: grid; grid-template-columns: minmax(320px, 420px) 1fr; }
    aside { height: 100vh; overflow: auto; background: var(--panel); border-right: 1px solid var(--line); padding: 14px; }
    main { position: relative; min-width: 0; }
    canvas { display: block; width: 100%; height: 100%; }
    h1 { margin: 0 0 12px; font-size: 15px; font-weight: 600; letter-spacing: 0; color: var(--signal); }
    label { display: block; margin: 14px 0 6px; color: var(--muted); font-size: 11px; }
    select, input[type="range"], button, a { width: 100%; background: #000000; color: var(--text); border: 1px solid var(--line); border-radius: 0; font: inherit; }
    select { padding: 8px; }
    input[type="range"] { accent-color: var(--signal); }
    button { padding: 8px; cursor: pointer; text-align: left; }
    button:hover, select:focus, input:focus { border-color: var(--signal); outline: none; }
    .row { display: grid; grid-template-columns: 1fr 1fr; gap: 8px; }
    .metric { display: grid; grid-template-columns: 1fr auto; gap: 10px; padding: 6px 0; border-bottom: 1px solid var(--line); font-size: 12px; }
    .metric span:first-child { color: var(--muted); overflow-wrap: anywhere; }
    .metric span:last-child { color: var(--text); text-align: right; }
    .section { margin-top: 14px; border-top: 1px solid var(--line); padding-top: 10px; }
    .links a { display: block; padding: 7px 8px; margin-bottom: 6px; text-decoration: none; overflow-wrap: anywhere; }
    .links a:hover { border-color: var(--signal); color: var(--signal); }
    .legend { display: grid; gap: 5px; margin-top: 8px; font-size: 11px; color: var(--muted); }
    .legend div { display: grid; grid-template-columns: 18px 1fr; align-items: center; gap: 6px; }
    .swatch { display: block; width: 18px; height: 8px; border: 1px solid var(--line); }
    #status { position: absolute; left: 12px; bottom: 12px; max-width: min(560px, calc(100vw - 460px)); background: rgba(0,0,0,.82); border: 1px solid var(--line); padding: 8px 10px; color: var(--muted); font-size: 12px; pointer-events: none; }
    @media (max-width: 900px) {
      body { grid-template-columns: 1fr; grid-template-rows: auto 1fr; }
      aside { height: auto; max-height: 45vh; border-right: 0; border-bottom: 1px solid var(--line); }
      #status { max-width: calc(100vw - 24px); }
    }
  </style>
  <script src="manifest.js"></script>
  <script type="importmap">
    { "imports": { "three": "./vendor/three.module.js" } }
  </script>
</head>
<body>
  <aside>
    <h1>DetourLite 3D SLAM Results</h1>
    <label for="sequence">Sequence</label>
    <select id="sequence"></select>
    <label for="layer">Layer</label>
    <select id="layer"></select>
    <label for="pointSize">Point size</label>
    <input id="pointSize" type="range" min="1" max="12" value="3">
    <div class="row section">
      <button id="fit">Fit view</button>
      <button id="reload">Reload layer</button>
    </div>
    <div id="metrics" class="section"></div>
    <div class="section legend">
      <div><span class="swatch" style="background:#4DB6FF"></span><span>Target localmap</span></div>
      <div><span class="swatch" style="background:#FFB800"></span><span>Before alignment</span></div>
      <div><span class="swatch" style="background:#00E676"></span><span>After alignment / trajectory</span></div>
      <div><span class="swatch" style="background:#607080"></span><span>Self-tune support map</span></div>
    </div>
    <div id="plyLinks" class="section links"></div>
  </aside>
  <main>
    <div id="viewport"></div>
    <div id="status"></div>
  </main>
  <script type="module">
    import * as THREE from 'three';
    import { OrbitControls } from './vendor/OrbitControls.js';

    const data = window.DETOUR_3D_RESULTS || { scenes: [] };
    const sequenceSelect = document.getElementById('sequence');
    const layerSelect = document.getElementById('layer');
    const pointSize = document.getElementById('pointSize');
    const metrics = document.getElementById('metrics');
    const plyLinks = document.getElementById('plyLinks');
    const status = document.getElementById('status');
    const viewport = document.getElementById('viewport');

    const layerDefs = [
      { key: 'localmapOverlay', label: 'Localmap target + before + after', ply: ['localmapBefore', 'localmapAfter'], meta: 'localmap' },
      { key: 'map', label: 'Trajectory + map', ply: ['map', 'trajectory'], trajectory: true },
      { key: 'localmapBefore', label: 'Localmap coarse before', ply: ['localmapBefore'], meta: 'localmap' },
      { key: 'localmapAfter', label: 'Localmap coarse after', ply: ['localmapAfter'], meta: 'localmap' },
      { key: 'randomOverlay', label: 'Random localmap target + before + after', ply: ['randomBefore', 'randomAfter'], meta: 'randomLocalmap' },
      { key: 'randomBefore', label: 'Random localmap before', ply: ['randomBefore'], meta: 'randomLocalmap' },
      { key: 'randomAfter', label: 'Random localmap after', ply: ['randomAfter'], meta: 'randomLocalmap' },
      { key: 'selfOverlay', label: 'Self-tuned localmap before + after', ply: ['selfBefore', 'selfAfter'], meta: 'selfTune' },
      { key: 'selfBefore', label: 'Self-tune before', ply: ['selfBefore'], meta: 'selfTune' },
      { key: 'selfAfter', label: 'Self-tune after', ply: ['selfAfter'], meta: 'selfTune' },
      { key: 'scanToLocalmapOverlay', label: 'Scan-to-localmap before + after', ply: ['scanToLocalmapBefore', 'scanToLocalmapAfter'], meta: 'scanToLocalmap' },
      { key: 'scanToLocalmapBefore', label: 'Scan-to-localmap before', ply: ['scanToLocalmapBefore'], meta: 'scanToLocalmap' },
      { key: 'scanToLocalmapAfter', label: 'Scan-to-localmap after', ply: ['scanToLocalmapAfter'], meta: 'scanToLocalmap' }
    ];

    const renderer = new THREE.WebGLRenderer({ antialias: true });
    renderer.setClearColor(0x000000, 1);
    viewport.appendChild(renderer.domElement);
    const scene = new THREE.Scene();
    const camera = new THREE.PerspectiveCamera(60, 1, 1, 10000000);
    camera.position.set(5000, 6500, 9000);
    const controls = new OrbitControls(camera, renderer.domElement);
    controls.enableDamping = true;
    controls.dampingFactor = 0.08;
    const grid = new THREE.GridHelper(20000, 20, 0x263126, 0x182018);
    scene.add(grid);
    scene.add(new THREE.AxesHelper(2000));

    let objects = [];
    let activeScene = null;
    let activeLayer = null;
    let loadToken = 0;

    function resize() {
      const width = viewport.clientWidth || window.innerWidth;
      const height = viewport.clientHeight || window.innerHeight;
      renderer.setSize(width, height, false);
      camera.aspect = width / Math.max(1, height);
      camera.updateProjectionMatrix();
    }
    window.addEventListener('resize', resize);
    resize();

    function clearObjects() {
      for (const obj of objects) {
        scene.remove(obj);
        if (obj.geometry) obj.geometry.dispose();
        if (obj.material) obj.material.dispose();
      }
      objects = [];
    }

    function addMetric(label, value) {
      const row = document.createElement('div');
      row.className = 'metric';
      row.innerHTML = `<span>${escapeHtml(label)}</span><span>${escapeHtml(value ?? '')}</span>`;
      metrics.appendChild(row);
    }

    function escapeHtml(value) {
      return String(value).replace(/[&<>"']/g, ch => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[ch]));
    }

    function format(value) {
      if (value === null || value === undefined) return '';
      if (typeof value === 'number') return Number.isInteger(value) ? String(value) : value.toFixed(3).replace(/0+$/, '').replace(/\.$/, '');
      return String(value);
    }

    function toWorld(x, y, z) {
      return new THREE.Vector3(x, z, -y);
    }

    function updateMetrics(sceneData, layerDef) {
      metrics.textContent = '';
      addMetric('Path', sceneData.path);
      addMetric('Files', sceneData.files);
      addMetric('Coarse min score', format(sceneData.metrics.coarseMinScore));
      addMetric('Coarse avg ms', format(sceneData.metrics.coarseAvgMs));
      addMetric('Scan preprocess p95 ms', format(sceneData.metrics.scanPreprocessP95Ms));
      addMetric('Offline scan load p95 ms', format(sceneData.metrics.scanLoadP95Ms));
      addMetric('Projection samples / low', `${format(sceneData.metrics.projection2dSamples)} / ${format(sceneData.metrics.projection2dLowConfidence)}`);
      addMetric('Projection min pts / p95 ms', `${format(sceneData.metrics.projection2dMinPoints)} / ${format(sceneData.metrics.projection2dP95Ms)}`);
      addMetric('Semantic mask samples/filter/p95', `${format(sceneData.metrics.semanticMaskSamples)} / ${format(sceneData.metrics.semanticMaskFiltered)} / ${format(sceneData.metrics.semanticMaskP95Ms)}`);
      addMetric('Semantic volatile probe', `${format(sceneData.metrics.semanticMaskProbeFiltered)} / ${format(sceneData.metrics.semanticMaskProbeTagged)}`);
      addMetric('Scanreg p95 ms', format(sceneData.metrics.scanregP95Ms));
      addMetric('Export preprocess p95 ms', format(sceneData.metrics.exportPreprocessP95Ms));
      addMetric('Export load p95 ms', format(sceneData.metrics.exportLoadP95Ms));
      addMetric('Export scanreg p95 ms', format(sceneData.metrics.exportScanregP95Ms));
      addMetric('Export step p95 ms', format(sceneData.metrics.exportStepP95Ms));
      if (sceneData.metrics.loopCandidate) {
        addMetric('Loop candidate accepted', sceneData.metrics.loopAccepted ? '1' : '0');
        addMetric('Loop correction applied', sceneData.metrics.loopCorrectionApplied ? '1' : '0');
        addMetric('Loop score / RMSE', `${format(sceneData.metrics.loopScore)} / ${format(sceneData.metrics.loopRmse)}`);
        addMetric('Loop endpoint/drift mm', `${format(sceneData.metrics.loopEndpointMm)} / ${format(sceneData.metrics.loopDriftMm)}`);
      }
      addMetric('Localmap min score', format(sceneData.metrics.localmapMinScore));
      addMetric('Localmap p95 ms', format(sceneData.metrics.localmapP95Ms));
      addMetric('Localmap build/coarse/fine ms', `${format(sceneData.metrics.localmapBuildMs)} / ${format(sceneData.metrics.localmapCoarseMs)} / ${format(sceneData.metrics.localmapFineMs)}`);
      addMetric('Self tune iter ms', format(sceneData.metrics.selfTuneIterMs));
      addMetric('Self tune quality', `${format(sceneData.metrics.selfTuneQualityBefore)} -> ${format(sceneData.metrics.selfTuneQualityAfter)}`);
      addMetric('Self tune quality voxels', format(sceneData.metrics.selfTuneQualityVoxels));
      addMetric('Scan-to-localmap p95 ms', format(sceneData.metrics.scanToLocalmapP95Ms));
      addMetric('Scan-to-localmap iter ms', format(sceneData.metrics.scanToLocalmapIterMs));
      addMetric('Scan-to-localmap RMSE', `${format(sceneData.metrics.scanToLocalmapBeforeRmse)} -> ${format(sceneData.metrics.scanToLocalmapAfterRmse)}`);
      addMetric('Scan-to-localmap min score', format(sceneData.metrics.scanToLocalmapMinScore));
      addMetric('Random min score', format(sceneData.metrics.randomMinScore));
      addMetric('Random p95 ms', format(sceneData.metrics.randomP95Ms));
      const meta = layerDef && layerDef.meta ? sceneData[layerDef.meta] : null;
      if (meta) {
        if ('StartA' in meta) addMetric('Frames', `${meta.StartA}-${meta.StartA + meta.Frames - 1} / ${meta.StartB}-${meta.StartB + meta.Frames - 1}`);
        if ('Gap' in meta) addMetric('Gap', format(meta.Gap));
        if ('score' in meta) addMetric('Layer score', format(meta.score));
        if ('rmse' in meta) addMetric('Layer RMSE', format(meta.rmse));
        if ('translationMm' in meta) addMetric('Layer translation mm', format(meta.translationMm));
        if ('rotationDeg' in meta) addMetric('Layer rotation deg', format(meta.rotationDeg));
        if ('targetFrames' in meta) addMetric('Target/source scans', `${format(meta.targetFrames)} / ${format(meta.sourceFrames)}`);
        if ('targetPoseSpanMm' in meta) addMetric('Target/source span mm', `${format(meta.targetPoseSpanMm)} / ${format(meta.sourcePoseSpanMm)}`);
        if ('targetPointCount' in meta) addMetric('Target/source points', `${format(meta.targetPointCount)} / ${format(meta.sourcePointCount)}`);
        if ('FrameIndex' in meta) addMetric('Self frame', format(meta.FrameIndex));
        if ('MovingFrames' in meta) addMetric('Support/moving scans', `${format(meta.SupportFrames)} / ${format(meta.MovingFrames)}`);
        if ('movingPoseSpanMm' in meta) addMetric('Support/moving span mm', `${format(meta.supportPoseSpanMm)} / ${format(meta.movingPoseSpanMm)}`);
        if ('MovingPointCount' in meta) addMetric('Support/moving points', `${format(meta.SupportPointCount)} / ${format(meta.MovingPointCount)}`);
        if ('beforeScore' in meta) addMetric('Before / after score', `${format(meta.beforeScore)} / ${format(meta.afterScore)}`);
        if ('beforeRmse' in meta) addMetric('Before / after RMSE', `${format(meta.beforeRmse)} / ${format(meta.afterRmse)}`);
        if ('beforeQuality' in meta) addMetric('Quality before / after', `${format(meta.beforeQuality)} / ${format(meta.afterQuality)}`);
        if ('afterPlanarity' in meta) addMetric('Planarity / linearity', `${format(meta.afterPlanarity)} / ${format(meta.afterLinearity)}`);
        if ('afterThinness' in meta) addMetric('Thinness / voxels', `${format(meta.afterThinness)} / ${format(meta.qualityVoxels)}`);
        if ('Rejected' in meta) addMetric('Rejected', meta.Rejected ? '1' : '0');
        if ('Trial' in meta) addMetric('Scan-to-map trial', meta.Trial);
        if ('CurrentFrame' in meta) addMetric('Current frame', format(meta.CurrentFrame));
        if ('SupportStart' in meta) addMetric('Support frames', `${format(meta.SupportStart)}-${format(meta.SupportStart + meta.SupportFrames - 1)}`);
        if ('supportPoseSpanMm' in meta && !('movingPoseSpanMm' in meta)) addMetric('Support span mm', format(meta.supportPoseSpanMm));
        if ('MapPointCount' in meta) addMetric('Map / scan points', `${format(meta.MapPointCount)} / ${format(meta.ScanPointCount)}`);
        if ('SampledPointCount' in meta) addMetric('Sampled scan points', format(meta.SampledPointCount));
        if ('initErrorT' in meta) addMetric('Init t/rot', `${format(meta.initErrorT)} / ${format(meta.initErrorRot)}`);
        if ('poseErrorT' in meta) addMetric('Pose err t/rot', `${format(meta.poseErrorT)} / ${format(meta.poseErrorRot)}`);
        if ('registerMs' in meta) addMetric('Register / iter ms', `${format(meta.registerMs)} / ${format(meta.iterMs)}`);
        if ('improvement' in meta) addMetric('Improvement', format(meta.improvement));
      }
    }

    function updatePlyLinks(sceneData, layerDef) {
      plyLinks.textContent = '';
      if (!layerDef) return;
      for (const key of layerDef.ply) {
        const path = sceneData.ply[key];
        if (!path) continue;
        const a = document.createElement('a');
        a.href = path;
        a.textContent = path;
        plyLinks.appendChild(a);
      }
    }

    function populateSequences() {
      sequenceSelect.textContent = '';
      data.scenes.forEach((sceneData, index) => {
        const option = document.createElement('option');
        option.value = String(index);
        option.textContent = sceneData.name;
        sequenceSelect.appendChild(option);
      });
    }

    function populateLayers(sceneData) {
      layerSelect.textContent = '';
      for (const def of layerDefs) {
        const available = def.trajectory && sceneData.trajectory.length > 1 || def.ply.some(key => sceneData.ply[key]);
        if (!available) continue;
        const option = document.createElement('option');
        option.value = def.key;
        option.textContent = def.label;
        layerSelect.appendChild(option);
      }
    }

    async function loadPly(path, token) {
      status.textContent = `Loading ${path}`;
      const response = await fetch(encodeURI(path), { cache: 'no-store' });
      if (!response.ok) throw new Error(`${response.status} ${path}`);
      const text = await response.text();
      if (token !== loadToken) return null;
      const lines = text.split(/\r?\n/);
      let headerEnd = -1;
      let vertexCount = 0;
      for (let i = 0; i < lines.length; i++) {
        const line = lines[i].trim();
        if (line.startsWith('element vertex')) vertexCount = Number(line.split(/\s+/)[2]);
        if (line === 'end_header') { headerEnd = i + 1; break; }
      }
      if (headerEnd < 0) throw new Error(`Invalid PLY ${path}`);
      const positions = new Float32Array(vertexCount * 3);
      const colors = new Float32Array(vertexCount * 3);
      let written = 0;
      for (let i = headerEnd; i < lines.length && written < vertexCount; i++) {
        const parts = lines[i].trim().split(/\s+/);
        if (parts.length < 6) continue;
        const base = written * 3;
        const p = toWorld(Number(parts[0]), Number(parts[1]), Number(parts[2]));
        positions[base] = p.x;
        positions[base + 1] = p.y;
        positions[base + 2] = p.z;
        colors[base] = Number(parts[3]) / 255;
        colors[base + 1] = Number(parts[4]) / 255;
        colors[base + 2] = Number(parts[5]) / 255;
        written++;
      }
      const geometry = new THREE.BufferGeometry();
      geometry.setAttribute('position', new THREE.BufferAttribute(positions.slice(0, written * 3), 3));
      geometry.setAttribute('color', new THREE.BufferAttribute(colors.slice(0, written * 3), 3));
      geometry.computeBoundingBox();
      const material = new THREE.PointsMaterial({
        size: Number(pointSize.value),
        vertexColors: true,
        sizeAttenuation: true
      });
      const points = new THREE.Points(geometry, material);
      points.name = path;
      scene.add(points);
      objects.push(points);
      return points;
    }

    function addTrajectory(sceneData) {
      if (!sceneData.trajectory || sceneData.trajectory.length < 2) return;
      const points = sceneData.trajectory.map(p => toWorld(p.x, p.y, p.z));
      const geometry = new THREE.BufferGeometry().setFromPoints(points);
      const material = new THREE.LineBasicMaterial({ color: 0x00E676 });
      const line = new THREE.Line(geometry, material);
      scene.add(line);
      objects.push(line);
    }

    function fitView() {
      const box = new THREE.Box3();
      for (const obj of objects) box.expandByObject(obj);
      if (box.isEmpty()) return;
      const center = box.getCenter(new THREE.Vector3());
      const size = box.getSize(new THREE.Vector3());
      const radius = Math.max(size.x, size.y, size.z, 1000);
      controls.target.copy(center);
      camera.position.set(center.x + radius * 0.9, center.y + radius * 0.75, center.z + radius * 1.15);
      camera.near = Math.max(1, radius / 10000);
      camera.far = Math.max(1000000, radius * 12);
      camera.updateProjectionMatrix();
      controls.update();
    }

    async function loadActiveLayer() {
      const token = ++loadToken;
      clearObjects();
      const sceneData = data.scenes[Number(sequenceSelect.value)];
      const layerDef = layerDefs.find(def => def.key === layerSelect.value);
      activeScene = sceneData;
      activeLayer = layerDef;
      updateMetrics(sceneData, layerDef);
      updatePlyLinks(sceneData, layerDef);
      if (!layerDef) {
        status.textContent = 'No available layer';
        return;
      }
      try {
        for (const key of layerDef.ply) {
          const path = sceneData.ply[key];
          if (path) await loadPly(path, token);
        }
        if (token !== loadToken) return;
        if (layerDef.trajectory) addTrajectory(sceneData);
        fitView();
        status.textContent = `${sceneData.name} / ${layerDef.label}`;
      } catch (err) {
        if (token === loadToken) status.textContent = `Load failed: ${err.message}`;
      }
    }

    function onSequenceChanged() {
      const sceneData = data.scenes[Number(sequenceSelect.value)];
      populateLayers(sceneData);
      loadActiveLayer();
    }

    sequenceSelect.addEventListener('change', onSequenceChanged);
    layerSelect.addEventListener('change', loadActiveLayer);
    document.getElementById('fit').addEventListener('click', fitView);
    document.getElementById('reload').addEventListener('click', loadActiveLayer);
    pointSize.addEventListener('input', () => {
      for (const obj of objects) if (obj.material && 'size' in obj.material) obj.material.size = Number(pointSize.value);
    });

    populateSequences();
    if (data.scenes.length > 0) onSequenceChanged();
    else status.textContent = 'No scenes in manifest';

    function animate() {
      controls.update();
      renderer.render(scene, camera);
      requestAnimationFrame(animate);
    }
    animate();
  </script>
</body>
</html>
""";
        }
    }
}
