# Makes tiny_dpdfnet.onnx: DPDFNet's inputs and outputs around a trivial graph
# (spec_e = spec * 0.5, state_out = state_in + 1). Run with Debian's python3-onnx:
#   /usr/bin/python3 make_tiny_dpdfnet.py
from onnx import TensorProto, helper, save

half = helper.make_tensor("half", TensorProto.FLOAT, [], [0.5])
one = helper.make_tensor("one", TensorProto.FLOAT, [], [1.0])
graph = helper.make_graph(
    [helper.make_node("Mul", ["spec", "half"], ["spec_e"]),
     helper.make_node("Add", ["state_in", "one"], ["state_out"])],
    "tiny_dpdfnet",
    [helper.make_tensor_value_info("spec", TensorProto.FLOAT, [1, 1, 161, 2]),
     helper.make_tensor_value_info("state_in", TensorProto.FLOAT, [38256])],
    [helper.make_tensor_value_info("spec_e", TensorProto.FLOAT, [1, 1, 161, 2]),
     helper.make_tensor_value_info("state_out", TensorProto.FLOAT, [38256])],
    initializer=[half, one])
save(helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)]), "tiny_dpdfnet.onnx")
