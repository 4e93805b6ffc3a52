#!/usr/bin/python3
"""Stand-in models for semantic and sound search, made here (the real ones can't be downloaded).

Tiny ONNX text encoders with the file names, inputs and outputs that SemanticText and ClapText load:
  clip/text_model.onnx          input_ids, attention_mask (int64 [1, n]) -> last_hidden_state (float [1, n, 768])
  clip/text_vocab.txt           WordPiece vocabulary, one token a line
  clip/text_dense.safetensors   the 512 x 768 float32 projection
  sound/clap_text_model_quantized.onnx   input_ids (int64 [1, n]) -> one output (float [1, 512])
  sound/clap_vocab.json, sound/clap_merges.txt   byte-level BPE vocabulary and merges
and the self-test reference Ixvotix.Semantic.Reference.json that the web app embeds, computed from the tiny
model as SemanticText computes it. Everything is seeded: the same files come out on every run.
Needs Debian's python3-onnx and python3-numpy. Usage: make_models.py OUTPUT_FOLDER [REFERENCE_JSON]
"""
import json, os, re, struct, sys, unicodedata
import numpy as np
from onnx import TensorProto, helper, numpy_helper, save

HIDDEN, DIMENSIONS = 768, 512
WORDS = ["a", "an", "the", "dog", "cat", "car", "red", "blue", "on", "in", "beach", "snow", "mountain",
         "city", "night", "day", "people", "child", "Hund", "Katze", "Strand", "Auto", "am", "im", "ein", "eine",
         "photo", "of", "with", "and", ".", ",", "!", "?"]
PIECES = ["##s", "##e", "##n", "##er", "##en", "##ing"]
SENTENCES = [("a dog on the beach", "beach-dog"), ("a red car in the city at night", "city-car"),
             ("eine Katze im Schnee", "snow-cat")]


def encoder_model(path, rng, vocabulary_size):
    table = rng.standard_normal((vocabulary_size, HIDDEN)).astype(np.float32)
    nodes = [helper.make_node("Gather", ["table", "input_ids"], ["embedded"], axis=0),
             helper.make_node("Cast", ["attention_mask"], ["mask"], to=TensorProto.FLOAT),
             helper.make_node("Unsqueeze", ["mask", "axis"], ["mask3"]),
             helper.make_node("Mul", ["embedded", "mask3"], ["last_hidden_state"])]
    graph = helper.make_graph(nodes, "text_model",
        [helper.make_tensor_value_info("input_ids", TensorProto.INT64, [1, "n"]),
         helper.make_tensor_value_info("attention_mask", TensorProto.INT64, [1, "n"])],
        [helper.make_tensor_value_info("last_hidden_state", TensorProto.FLOAT, [1, "n", HIDDEN])],
        [numpy_helper.from_array(table, "table"), numpy_helper.from_array(np.array([2], np.int64), "axis")])
    save(helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], ir_version=8), path)
    return table


def clap_model(path, rng, vocabulary_size):
    table = rng.standard_normal((vocabulary_size, DIMENSIONS)).astype(np.float32)
    nodes = [helper.make_node("Gather", ["table", "input_ids"], ["embedded"], axis=0),
             helper.make_node("ReduceMean", ["embedded"], ["text_embeds"], axes=[1], keepdims=0)]
    graph = helper.make_graph(nodes, "clap_text_model",
        [helper.make_tensor_value_info("input_ids", TensorProto.INT64, [1, "n"])],
        [helper.make_tensor_value_info("text_embeds", TensorProto.FLOAT, [1, DIMENSIONS])],
        [numpy_helper.from_array(table, "table")])
    save(helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], ir_version=8), path)


def safetensors(path, matrix):
    header = json.dumps({"__metadata__": {"format": "pt"},
                         "weight": {"dtype": "F32", "shape": list(matrix.shape), "data_offsets": [0, matrix.nbytes]}})
    header += " " * (-len(header) % 8)
    with open(path, "wb") as f:
        f.write(struct.pack("<Q", len(header)) + header.encode() + matrix.astype("<f4").tobytes())


def tokenize(vocabulary, text):
    """The same WordPiece split as SemanticText.Tokenize."""
    ids = [vocabulary["[CLS]"]]
    for word in unicodedata.normalize("NFC", text).split():
        for match in re.findall(r"\w+|[^\w\s]", word):
            if match in vocabulary:
                pieces = [vocabulary[match]]
            else:
                pieces, start = [], 0
                while start < len(match):
                    end = len(match)
                    while start < end and ("##" if start else "") + match[start:end] not in vocabulary:
                        end -= 1
                    if start == end:
                        pieces = [vocabulary["[UNK]"]]
                        break
                    pieces.append(vocabulary[("##" if start else "") + match[start:end]])
                    start = end
            for piece in pieces:
                if len(ids) <= 126:
                    ids.append(piece)
    return ids + [vocabulary["[SEP]"]]


def byte_chars():
    printable = list(range(ord("!"), ord("~") + 1)) + list(range(ord("¡"), ord("¬") + 1)) + list(range(ord("®"), ord("ÿ") + 1))
    extra, mapping = 0, {}
    for b in range(256):
        if b in printable:
            mapping[b] = chr(b)
        else:
            mapping[b] = chr(256 + extra)
            extra += 1
    return mapping


def main():
    out = sys.argv[1]
    reference = sys.argv[2] if len(sys.argv) > 2 else None
    rng = np.random.default_rng(20261122)
    os.makedirs(os.path.join(out, "clip"), exist_ok=True)
    os.makedirs(os.path.join(out, "sound"), exist_ok=True)

    tokens = ["[PAD]", "[UNK]", "[CLS]", "[SEP]"] + WORDS + PIECES + [chr(c) for c in range(ord("a"), ord("z") + 1)] \
        + ["##" + chr(c) for c in range(ord("a"), ord("z") + 1)]
    vocabulary = {}
    for token in tokens:
        vocabulary.setdefault(token, len(vocabulary))
    with open(os.path.join(out, "clip", "text_vocab.txt"), "w", encoding="utf-8") as f:
        f.write("\n".join(vocabulary) + "\n")
    table = encoder_model(os.path.join(out, "clip", "text_model.onnx"), rng, len(vocabulary))
    dense = rng.standard_normal((DIMENSIONS, HIDDEN)).astype(np.float32) / np.sqrt(HIDDEN)
    safetensors(os.path.join(out, "clip", "text_dense.safetensors"), dense)

    chars = byte_chars()
    clap_vocab = {"<s>": 0, "<pad>": 1, "</s>": 2, "<unk>": 3}
    for c in chars.values():
        clap_vocab.setdefault(c, len(clap_vocab))
    merges = []
    for word in ["dog", "bark", "rain", "music", "bird", "car"]:
        piece = "Ġ" + word
        current = piece[0]
        for c in piece[1:]:
            merges.append(f"{current} {c}")
            current += c
            clap_vocab.setdefault(current, len(clap_vocab))
    with open(os.path.join(out, "sound", "clap_vocab.json"), "w", encoding="utf-8") as f:
        json.dump(clap_vocab, f, ensure_ascii=False)
    with open(os.path.join(out, "sound", "clap_merges.txt"), "w", encoding="utf-8") as f:
        f.write("#version: 0.2\n" + "\n".join(dict.fromkeys(merges)) + "\n")
    clap_model(os.path.join(out, "sound", "clap_text_model_quantized.onnx"), rng, len(clap_vocab))

    if reference:
        images, sentences = {}, []
        for text, image in SENTENCES:
            ids = tokenize(vocabulary, text)
            pooled = table[ids].mean(axis=0)
            vector = dense @ pooled
            vector = vector / np.linalg.norm(vector)
            near = vector + rng.standard_normal(DIMENSIONS).astype(np.float32) * 0.02
            images[image] = [round(float(x), 6) for x in near / np.linalg.norm(near)]
            sentences.append({"Text": text, "Tokens": ids, "Vector": [round(float(x), 6) for x in vector],
                              "Expected": image})
        with open(reference, "w", encoding="utf-8") as f:
            json.dump({"Images": images, "Sentences": sentences}, f, separators=(",", ":"))
    print("models written to", out)


if __name__ == "__main__":
    main()
