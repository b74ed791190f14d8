"""Kokoro speech worker for KokoroVoicePack.

Run as `python -I -u kokoro-worker.py <runtime.json>`. Prints {"ready":true,"protocol":1} once the
model is loaded, then answers each request line {"Id","Text","VoiceId","Rate"} with one line
{"Id":...,"Wav":base64} (RIFF, 24 kHz, 16-bit, mono) or {"Id":...,"Error":...}. Everything is read
from runtime.json's ModelRoot: config.json, kokoro-v1_0.pth and voices/<VoiceId>.pt.
"""
import base64
import io
import json
import os
import sys
import wave


def main():
    # The model never comes from a hub; a missing file fails instead of downloading.
    os.environ["HF_HUB_OFFLINE"] = "1"
    # -I ignores PYTHONIOENCODING, and the program writes UTF-8.
    sys.stdin.reconfigure(encoding="utf-8")
    # Only protocol lines go to the real stdout; library messages go to stderr, which the program
    # drains and discards.
    out, sys.stdout = sys.stdout, sys.stderr
    # runtime.json is written by hand; utf-8-sig also takes a BOM, which the program accepts too.
    with open(sys.argv[1], encoding="utf-8-sig") as f:
        root = json.load(f)["ModelRoot"]

    import numpy as np
    import torch
    from kokoro import KModel, KPipeline

    model = KModel(repo_id="hexgrad/Kokoro-82M", config=os.path.join(root, "config.json"),
                   model=os.path.join(root, "kokoro-v1_0.pth")).eval()
    pipeline = KPipeline(lang_code="z", repo_id="hexgrad/Kokoro-82M", model=model)

    def answer(value):
        out.write(json.dumps(value) + "\n")
        out.flush()

    answer({"ready": True, "protocol": 1})
    for line in sys.stdin:
        if not line.strip():
            continue
        request = {}
        try:
            request = json.loads(line)
            # basename keeps the voice inside ModelRoot/voices.
            voice = pipeline.load_single_voice(
                os.path.join(root, "voices", os.path.basename(request["VoiceId"]) + ".pt"))
            # The same rate scale as the offline aishell3 voices: 0..6 gives speed 1.0..1.54.
            speed = 1 + max(0, min(6, int(request["Rate"]))) * 0.09
            with torch.no_grad():
                parts = [r.audio.cpu().numpy() for r in pipeline(request["Text"], voice=voice, speed=speed)
                         if r.audio is not None]
            if not parts:
                raise ValueError("no audio")
            samples = (np.clip(np.concatenate(parts), -1, 1) * 32767).astype("<i2")
            buffer = io.BytesIO()
            with wave.open(buffer, "wb") as wav:
                wav.setnchannels(1)
                wav.setsampwidth(2)
                wav.setframerate(24000)
                wav.writeframes(samples.tobytes())
            answer({"Id": request.get("Id"), "Wav": base64.b64encode(buffer.getvalue()).decode("ascii")})
        except Exception as error:
            answer({"Id": request.get("Id") if isinstance(request, dict) else None, "Error": str(error)})


if __name__ == "__main__":
    main()
