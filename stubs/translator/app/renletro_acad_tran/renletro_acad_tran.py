"""Stand-in of the SolnoRo translator app (renletro_acad_tran).

It does the file work of each argument for real (model / language / user
info, settings, job status, result.json, run history). Only the translation
itself is a plain stand-in: the source text marked with the target language
code, e.g. "[en] 一般说明". Sign-in is a plain stand-in too (no server): the
"account server" is the file data/account.json. An account starts unpaid
(available_chars 0); only a test's own call (writing account.json) sets a
balance.
"""
import hashlib
import json
import math
import os
import random
import sys
import time
from datetime import datetime

APP_DIR = os.path.dirname(os.path.abspath(__file__))
ROOT = os.path.dirname(APP_DIR)
DATA = os.path.join(os.path.dirname(ROOT) if os.path.basename(ROOT).lower() == "app" else ROOT, "data")
LOG_ROOT = os.path.join(
    os.environ.get("LOCALAPPDATA") or os.environ.get("XDG_DATA_HOME")
    or os.path.expanduser("~/.local/share"), "RENLETRO", "SolnoRo")

MODELS = [
    ("qwen-mt-plus", "通义千问 MT Plus", "通用翻译，均衡之选", "1"),
    ("glm-4-flash", "GLM-4 Flash", "速度快，费用低", "0.5"),
    ("ds-r1", "DeepSeek R1", "推理模型，质量高，费用高", "12"),
]
DEFAULT_MODEL = "qwen-mt-plus"
LANGUAGES = [("en", "英语"), ("ru", "俄语"), ("fr", "法语"), ("ja", "日语"),
             ("ko", "韩语"), ("es", "西班牙语"), ("ar", "阿拉伯语"), ("vi", "越南语")]
USAGE = ("用法: renletro_acad_tran.py --refresh-models | --set-model M | --refresh-languages\n"
         "       | --refresh-user-info | --login\n"
         "       | --input F --task-id T --status-file S [--palette-status-file P]\n")


def now():
    return datetime.now().astimezone().isoformat(timespec="seconds")


def data(name):
    return os.path.join(DATA, name)


def read_json(path, default=None):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def write_json(path, obj):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(obj, f, ensure_ascii=False, indent=2)
    os.replace(tmp, path)


def builtin_catalog():
    return {"schema_version": 1, "updated_at": now(), "default_model": DEFAULT_MODEL,
            "models": [{"model": m, "display_name": n, "description": d,
                        "quota_multiplier": q, "is_default": m == DEFAULT_MODEL}
                       for m, n, d, q in MODELS], "error": ""}


def catalog():
    info = read_json(data("model-info.json"))
    if isinstance(info, dict) and isinstance(info.get("models"), list):
        return info
    return builtin_catalog()


def account():
    acc = read_json(data("account.json"))
    return acc if isinstance(acc, dict) else None


def refresh_user_info():
    acc = account()
    if acc:
        info = {"logged_in": True, "uid": acc.get("uid", ""),
                "available_chars": acc.get("available_chars", 0),
                "status": "logged_in", "error": ""}
    else:
        info = {"logged_in": False, "uid": "", "available_chars": None,
                "status": "logged_out", "error": "未登录"}
    info["updated_at"] = now()
    write_json(data("user-info.json"), info)


def login():
    write_json(data("user-info.json"), {"logged_in": False, "uid": "", "available_chars": None,
                                        "status": "login_confirming", "error": "",
                                        "updated_at": now()})
    time.sleep(1.5)  # the user confirming in the browser (stand-in)
    if not account():
        uid = "U" + "".join(random.choice("0123456789") for _ in range(8))
        write_json(data("account.json"), {"uid": uid, "available_chars": 0})
    refresh_user_info()


def set_model(model):
    if model and model not in [m.get("model") for m in catalog()["models"]]:
        sys.stderr.write("未知模型：%s\n" % model)
        return 2
    settings = read_json(data("settings.json"), {})
    if not isinstance(settings, dict):
        settings = {}
    settings["selected_model"] = model
    write_json(data("settings.json"), settings)
    return 0


def refresh_languages():
    langs = [{"code": c, "display_name": n, "direction": "rtl" if c == "ar" else "ltr",
              "supports_target": True} for c, n in LANGUAGES]
    langs.append({"code": "zh", "display_name": "简体中文", "direction": "ltr",
                  "supports_target": False})
    write_json(data("language-info.json"),
               {"schema_version": 1, "updated_at": now(), "languages": langs})


def history_dir(dwg_dir, dwg_name):
    # Must match the C# side: SHA1(Path.GetFullPath(path).ToLowerInvariant()).
    full = os.path.abspath(os.path.join(dwg_dir, dwg_name)).lower()
    h = hashlib.sha1(full.encode("utf-8")).hexdigest()[:16]
    return os.path.join(LOG_ROOT, "dist-run-log", h)


def make_group(i, item, target, mode):
    text = item.get("text", "")
    height = float(item.get("height") or 0)
    bmin = item.get("bbox_min") or item.get("insert_point") or [0, 0, 0]
    bmax = item.get("bbox_max") or bmin
    ins = item.get("insert_point") or [0, 0, 0]
    width = bmax[0] - bmin[0]
    if width <= 1:
        width = height * len(text)
    translation = "[%s] %s" % (target, text)
    return {"group_id": "g%d" % i, "source_handles": [item.get("handle", "")],
            "rotation": item.get("rotation", 0), "suggested_width": width,
            "suggested_text_height": height,
            "suggested_insert_point": [bmin[0], bmin[1] - height * 0.5, ins[2]],
            "style": item.get("style", ""),
            "bilingual_text": text + "\\P" + translation if mode == "bilingual" else translation}


def run_job(input_path, task_id, status_files):
    status = {"status": "", "message": "", "task_id": task_id, "dwg_name": "", "dwg_dir": "",
              "model": "", "source_char_count": None, "billable_char_count": None,
              "available_chars": None, "error": "", "updated_at": "",
              "input_path": input_path, "output_path": ""}

    def report(state, message, **kw):
        status.update(kw, status=state, message=message, updated_at=now())
        for path in status_files:
            write_json(path, status)

    job = read_json(input_path)
    if not isinstance(job, dict):
        report("failed", "翻译失败", error="无法读取任务文件")
        return 1
    cat = catalog()
    settings = read_json(data("settings.json"), {})
    model = (settings.get("selected_model") if isinstance(settings, dict) else "") \
        or cat.get("default_model") or DEFAULT_MODEL
    items = job.get("items") or []
    source = sum(len("".join(str(it.get("text", "")).split())) for it in items)
    mult = next((float(m.get("quota_multiplier", 1)) for m in cat["models"]
                 if m.get("model") == model), 1.0)
    billable = math.ceil(source * mult)
    report("analyzing", "正在分析图纸文字", dwg_name=job.get("dwg_name", ""),
           dwg_dir=job.get("dwg_dir", ""), model=model)
    time.sleep(0.5)

    acc = account()
    error = ""
    if not acc:
        error = "未登录"
    elif not items:
        error = "图纸中没有可翻译的文字"
    elif billable > int(acc.get("available_chars") or 0):
        error = "余额不足"
    counts = {"source_char_count": source, "billable_char_count": billable,
              "available_chars": acc.get("available_chars", 0) if acc else None}
    groups = []
    if not error:
        report("writing_result", "正在写入翻译结果", **counts)
        mode = job.get("output_mode", "bilingual")
        groups = [make_group(i, it, job.get("target_lang", ""), mode)
                  for i, it in enumerate(items, 1)]
        output_path = os.path.join(os.path.dirname(os.path.abspath(input_path)), "result.json")
        write_json(output_path, {
            "task_type": "translate_cad_notes", "ok": True, "task_id": task_id,
            "dwg_name": job.get("dwg_name", ""), "dwg_dir": job.get("dwg_dir", ""), "error": "",
            "line_spacing_factor": job.get("line_spacing_factor"),
            "original_text_height_scale": job.get("original_text_height_scale"),
            "translation_text_height_scale": job.get("translation_text_height_scale"),
            "groups": groups})
        acc["available_chars"] = int(acc.get("available_chars") or 0) - billable
        write_json(data("account.json"), acc)
        refresh_user_info()
        counts["available_chars"] = acc["available_chars"]
        report("completed", "翻译完成", output_path=output_path, **counts)
    else:
        report("failed", "翻译失败", error=error, **counts)

    hist = history_dir(status["dwg_dir"], status["dwg_name"])
    os.makedirs(hist, exist_ok=True)
    with open(os.path.join(hist, "history.jsonl"), "a", encoding="utf-8") as f:
        f.write(json.dumps({"ok": not error, "created_at": now(), "task_id": task_id,
                            "dwg_name": status["dwg_name"], "model": model,
                            "source_char_count": source, "billable_char_count": billable,
                            "total_groups": len(groups), "error": error},
                           ensure_ascii=False) + "\n")
    return 1 if error else 0


def main(argv):
    simple = {"--refresh-models": lambda: write_json(data("model-info.json"), builtin_catalog()),
              "--refresh-languages": refresh_languages,
              "--refresh-user-info": refresh_user_info, "--login": login}
    if len(argv) == 1 and argv[0] in simple:
        simple[argv[0]]()
        return 0
    if len(argv) == 2 and argv[0] == "--set-model":
        return set_model(argv[1])
    opts = dict(zip(argv[::2], argv[1::2]))
    allowed = {"--input", "--task-id", "--status-file", "--palette-status-file"}
    if (len(opts) * 2 == len(argv) and set(opts) <= allowed
            and {"--input", "--task-id", "--status-file"} <= set(opts)):
        files = [opts["--status-file"]] + ([opts["--palette-status-file"]]
                                           if opts.get("--palette-status-file") else [])
        return run_job(opts["--input"], opts["--task-id"], files)
    sys.stderr.write(USAGE)
    return 2


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
